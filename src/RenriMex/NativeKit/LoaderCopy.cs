/*
 * Lets patches be applied through the Harmony copy inside the loaded AshHarmony assembly, reached
 * only by reflection, when that copy's types differ from the ones this assembly compiled against.
 * TryCreate finds the copy, its Harmony and HarmonyMethod types and a suitable Patch overload, and
 * returns null whenever any piece is missing. Patch then wraps each patch method in the copy's
 * HarmonyMethod type and invokes it. TouchesOwnHarmony flags patch methods whose signatures use
 * this assembly's Harmony types.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit
{
	/// <summary>
	/// Reflection bridge to the patch LOADER'S own copy of 0Harmony (in
	/// AshHarmony).
	///
	/// Everything goes through the loader's Harmony instance by dynamic
	/// invocation only.
	/// </summary>
	internal sealed class LoaderCopy
	{
		/// <summary>
		/// This is an instance of the loader's Harmony type, created with the given id.
		/// </summary>
		private readonly object _harmony;
		/// <summary>
		/// This is the loader's HarmonyMethod type, and Patch builds each wrapper from it.
		/// </summary>
		private readonly Type _method;
		private readonly MethodInfo _patch;

		private LoaderCopy(object harmony, Type method, MethodInfo patch)
		{
			_harmony = harmony;
			_method = method;
			_patch = patch;
		}

		internal static LoaderCopy TryCreate(string id)
		{
			try
			{
				// The assembly is matched by simple name, and the first loaded assembly called
				// AshHarmony wins.
				Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshHarmony");
				Type harmonyType = asm?.GetType("HarmonyLib.Harmony", false);
				Type methodType = asm?.GetType("HarmonyLib.HarmonyMethod", false);
				// If the loader's Harmony is the same type as this assembly's, there is nothing to redirect.
				if (harmonyType == null || methodType == null || harmonyType == typeof(Harmony))
				{
					return null;
				}

				// This picks the first public Patch overload whose first parameter is a MethodBase
				// and that has room for the original plus the four patch slots.
				MethodInfo patch = harmonyType.GetMethods()
					.FirstOrDefault(m => m.Name == "Patch" && m.GetParameters().Length >= 5 && m.GetParameters()[0].ParameterType == typeof(MethodBase));
				return patch == null ? null : new LoaderCopy(Activator.CreateInstance(harmonyType, id), methodType, patch);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Apply prefix, postfix, transpiler and finalizer through the loader's Harmony.
		/// Throws whatever the underlying Patch threw; the caller owns the fallback.
		/// </summary>
		internal void Patch(MethodBase original, MethodInfo[] methods)
		{
			// Parameters past the five filled here stay null, which passes null for any optional
			// trailing argument.
			object[] args = new object[_patch.GetParameters().Length];
			args[0] = original;
			// The methods array must hold at least four entries: prefix, postfix, transpiler and
			// finalizer, in the order the loader's Patch takes them. A null entry leaves that slot
			// empty.
			for (int i = 0; i < 4; i++)
			{
				args[i + 1] = methods[i] == null ? null : Activator.CreateInstance(_method, methods[i]);
			}
			try
			{
				_patch.Invoke(_harmony, args);
			}
			catch (TargetInvocationException ex)
			{
				// Reflection wraps the target's exception, so this unwraps it and the caller sees
				// the real failure.
				throw ex.InnerException ?? ex;
			}
		}

		/// <summary>
		/// True if the method's signature names a type from the 0Harmony assembly
		/// this assembly references.
		/// </summary>
		internal static bool TouchesOwnHarmony(MethodInfo m)
		{
			if (m == null)
			{
				return false;
			}

			Assembly own = typeof(Harmony).Assembly;
			// Recurses into array, pointer and by-ref element types and into generic arguments.
			// For example, a "ref List<HarmonyMethod>" parameter is flagged through its element
			// type and then its generic argument.
			bool Mentions(Type t)
			{
				if (t == null)
				{
					return false;
				}

				if (t.HasElementType)
				{
					return Mentions(t.GetElementType());
				}

				return (t.IsGenericType && t.GetGenericArguments().Any(Mentions)) || t.Assembly == own;
			}
			return Mentions(m.ReturnType) || m.GetParameters().Any(p => Mentions(p.ParameterType));
		}
	}
}
