namespace Baza.Studio;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        UiLanguage.Initialize();
        ApplicationConfiguration.Initialize();
        StudioTheme.Initialize();
        // The first argument, if any, goes to the studio form. The compiler is expected beside the
        // executable.
        Application.Run(new StudioForm(args.FirstOrDefault(), new NativeStudioCompiler(AppContext.BaseDirectory)));
    }
}
