using System.Windows;

namespace XmlSigner;

public partial class App : Application
{
}
