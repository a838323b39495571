/*
 * Plain stand-in for the game's Ascent.UI: the render preview, tooltips, spatial indicators, the
 * architect and save menus, readout widgets, dialogs and context-menu rows. Not the game; only
 * what the mod calls, patches or looks up, and what the host's part needs to open them.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.UI;

/// <summary>Shows a rendered preview; it renders with whatever lighting was set.</summary>
public class RenderPreview : Node
{
    public override void _Ready() { }
}

public class DynamicText : Label
{
    public Func<string> TextGen { get; set; }
    public string CurrentText => TextGen?.Invoke();
}

public class Tooltip : Control
{
    private Control TooltipPanel;

    /// <summary>Shows a panel holding a title and the text.</summary>
    public void OpenTooltip(string title, string text)
    {
        TooltipPanel = new Control { Name = "TooltipPanel" };
        var body = new Control { Name = "Body" };
        body.AddChild(new Label { Name = "Title", Text = title });
        body.AddChild(new Label { Name = "Text", Text = text });
        TooltipPanel.AddChild(body);
        AddChild(TooltipPanel);
    }
}

public class NoPowerIndicator : Control
{
    public Texture2D Texture { get; set; } = new();
}

/// <summary>Controls that float over entities, one of each kind per entity.</summary>
public static class SpatialUI
{
    private static readonly Dictionary<(object, Type), Control> Controls = new();

    public static void CreateSpatialControl<T>(Entity entity) where T : Control, new() => Controls.TryAdd((entity, typeof(T)), new T());

    public static void RemoveSpatialControl<T>(Entity entity) where T : Control => Controls.Remove((entity, typeof(T)));

    public static bool HasSpatialControl<T>(Entity entity, out T control) where T : Control =>
        TryGetSpatialControlFor(entity, out control);

    private static bool TryGetSpatialControlFor<TControl, TEntity>(TEntity entity, out TControl control) where TControl : Control
    {
        control = Controls.GetValueOrDefault((entity, typeof(TControl))) as TControl;
        return control != null;
    }
}

public class ArchitectMenu : Control
{
    public string OpenedCategory { get; private set; }
    public void OpenCategory(string category) => OpenedCategory = category;
}

/// <summary>Saves the active world; OperationInProgress stays set until the next frame.</summary>
public static class SaveMenu
{
    private static bool OperationInProgress;
    public static readonly Dictionary<string, SaveData> Saves = new();

    public static void StartSaveToFile(string fileName)
    {
        OperationInProgress = true;
        Saves[fileName] = SaveData.Write(World.Active);
        if (Godot.Engine.GetMainLoop() is SceneTree tree)
        {
            void Done()
            {
                tree.ProcessFrame -= Done;
                OperationInProgress = false;
            }
            tree.ProcessFrame += Done;
        }
        else
            OperationInProgress = false;
    }
}

public static class WidgetMaker
{
    public static DynamicText MakeText(string name, Func<string> textGen, Control parent)
    {
        var text = new DynamicText { Name = name, TextGen = textGen };
        parent.AddChild(text);
        return text;
    }
}

public static class MainMenu
{
    public static bool IsOpen { get; set; }
}

public static class DialogMaker
{
    public static readonly List<(string Header, string Text)> Shown = new();

    public static void MakeTextBoxWithConfirm(string header, string text, Action onConfirm)
    {
        Shown.Add((header, text));
        GD.Print($"[dialog] {header}: {text}");
    }
}

public struct ButtonData
{
    public string Label { get; set; }
    public Action OnPressed { get; set; }
}

public static class ContextMenuUtility
{
    public static ButtonData GetButtonDataToStartTask(string label, Agent agent, Task task) =>
        new() { Label = label, OnPressed = () => agent.StartTask(task) };
}
