namespace _3DKATE_OrientationViewer {
    public partial class App : System.Windows.Application {
    }
}
