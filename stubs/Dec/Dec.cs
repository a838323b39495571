/*
 * Stand-in for the Dec data library: decs (named data objects) read from XML, a database to look
 * them up by name, and a recorder that writes and reads objects by label. The XML is read the
 * plainest way that works: <Decs><TypeName decName="Name"><field>value</field></TypeName></Decs>.
 */
using System.Reflection;
using System.Xml.Linq;

namespace Dec;

public class Dec
{
    public string DecName { get; set; }
    public virtual void PostLoad(Action<string> reporter) { }
}

public static class Database<T> where T : Dec
{
    private static readonly Dictionary<string, T> ByName = new();

    public static T Get(string name) => name != null && ByName.TryGetValue(name, out var d) ? d : null;
    public static IEnumerable<T> List => ByName.Values;
    internal static void Register(T dec) => ByName[dec.DecName] = dec;
}

public static class Parser
{
    /// <summary>
    /// Creates every dec in the folder's XML files, registers each under its own type and every
    /// base dec type, fills its fields, then calls PostLoad on each, in file order.
    /// </summary>
    public static void LoadDirectory(string folder, Action<string> reporter)
    {
        var made = new List<(Dec dec, XElement xml)>();
        foreach (var file in Directory.EnumerateFiles(folder, "*.xml").OrderBy(f => f))
        {
            foreach (var xml in XDocument.Load(file).Root.Elements())
            {
                var type = FindType(xml.Name.LocalName);
                if (type == null || !typeof(Dec).IsAssignableFrom(type))
                {
                    reporter($"{file}: no dec type {xml.Name.LocalName}");
                    continue;
                }
                var dec = (Dec)Activator.CreateInstance(type);
                dec.DecName = (string)xml.Attribute("decName");
                for (var t = type; t != typeof(object); t = t.BaseType)
                    typeof(Database<>).MakeGenericType(t).GetMethod("Register", BindingFlags.NonPublic | BindingFlags.Static)!
                        .Invoke(null, [dec]);
                made.Add((dec, xml));
            }
        }
        foreach (var (dec, xml) in made)
            foreach (var field in xml.Elements())
                Fill(dec, field, reporter);
        foreach (var (dec, _) in made)
            dec.PostLoad(reporter);
    }

    private static void Fill(Dec dec, XElement xml, Action<string> reporter)
    {
        var field = dec.GetType().GetField(xml.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (field == null)
        {
            reporter($"{dec.DecName}: no field {xml.Name.LocalName}");
            return;
        }
        var text = xml.Value.Trim();
        object value = field.FieldType == typeof(Type) ? FindType(text)
            : typeof(Dec).IsAssignableFrom(field.FieldType) ? Lookup(field.FieldType, text)
            : field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text)
            : Convert.ChangeType(text, field.FieldType, System.Globalization.CultureInfo.InvariantCulture);
        field.SetValue(dec, value);
    }

    private static object Lookup(Type decType, string name) =>
        typeof(Database<>).MakeGenericType(decType).GetMethod("Get")!.Invoke(null, [name]);

    /// <summary>By full name, else by simple name, in every loaded assembly.</summary>
    private static Type FindType(string name)
    {
        var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }).ToList();
        return types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name);
    }
}

/// <summary>Writes objects into, or reads them back from, a labelled store.</summary>
public class Recorder
{
    public enum Direction { Read, Write }

    private readonly Dictionary<string, object> _store;

    public Recorder(Direction mode, Dictionary<string, object> store)
    {
        Mode = mode;
        _store = store;
    }

    public Direction Mode { get; }

    /// <summary>A labelled part of the store, for one object of many.</summary>
    public Recorder Scope(string label)
    {
        if (Mode == Direction.Write) _store[label] = new Dictionary<string, object>();
        return new Recorder(Mode, _store.GetValueOrDefault(label) as Dictionary<string, object> ?? new());
    }

    /// <summary>References are kept as references: a shared object comes back as itself.</summary>
    public Recorder Shared() => this;

    public void Record<T>(ref T value, string label)
    {
        if (Mode == Direction.Write)
            _store[label] = value;
        else if (_store.TryGetValue(label, out var kept))
            value = (T)kept;
    }
}
