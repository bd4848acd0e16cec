namespace Baza.Studio;

internal sealed partial class StudioForm : Form
{
    private sealed partial record ProjectItem;
}
