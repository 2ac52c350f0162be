using System.Windows;

namespace Instalador_de_Certificados
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
