// Test stand-in for the one WPF member the engine calls, Application.GetResourceStream: the
// engine tests run on plain .NET, where WPF does not exist. It registers the pack URI scheme and
// serves the strategy tables that the test project copies beside it, from the same Data/ paths
// the app embeds them under.
using System.Runtime.CompilerServices;
using System.Windows.Resources;

namespace System.Windows
{
    public static class Application
    {
        [ModuleInitializer]
        internal static void RegisterPackScheme()
        {
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        }

        public static StreamResourceInfo? GetResourceStream(Uri uri)
        {
            var path = Path.Combine(AppContext.BaseDirectory, uri.AbsolutePath.Split(";component/")[1]);
            return File.Exists(path) ? new StreamResourceInfo(File.OpenRead(path)) : null;
        }
    }
}

namespace System.Windows.Resources
{
    public sealed record StreamResourceInfo(Stream Stream);
}
