namespace Baza.Studio;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        UiLanguage.Initialize();
        ApplicationConfiguration.Initialize();
        StudioTheme.Initialize();
        // An exception in a command is shown and the Studio goes on, as Windows Forms does; Mono, which
        // counts no session as interactive here, would only log it and quit.
        Application.ThreadException += (_, error) =>
        {
            using var dialog = new ThreadExceptionDialog(error.Exception);
            if (dialog.ShowDialog() == DialogResult.Abort) Application.Exit();
        };
        // The first argument, if any, goes to the studio form. The compiler is expected beside the
        // executable.
        Application.Run(new StudioForm(args.FirstOrDefault(), new NativeStudioCompiler(AppContext.BaseDirectory)));
    }
}
