// Stand-in for MelonLoader: the mod's base class, its logger and the attribute that registers a
// mod. Loading the mod is the example's part (example/Program.cs).
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.Out.WriteLine(text);

        public static void Error(string text) => Console.Error.WriteLine(text);
    }

    /// <summary>
    /// Names the mod's type in its assembly, which is what the loader looks for. The stand-in
    /// keeps only the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) => ModType = type;

        public Type ModType { get; }
    }
}
