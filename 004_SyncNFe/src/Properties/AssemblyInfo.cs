using System.Reflection;

// The build writes no assembly attributes (Directory.Build.props): the program's name and the
// version the splash and the main window show (Utils.GetVersao) are set here.
[assembly: AssemblyTitle("SyncNFe")]
[assembly: AssemblyProduct("SyncNFe")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
