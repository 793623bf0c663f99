namespace CloudExport.Toolbox
{
    public partial class App : System.Windows.Application
    {
    }
}
