// Stand-in for the Visual Studio project-system host: the namespaces of it that the rule classes
// only name in using directives. The library compiles this file in, since a using directive is
// satisfied only by a namespace of the same compilation or of a referenced assembly with types.
namespace Microsoft.VisualStudio.ProjectSystem.Designers { }
namespace Microsoft.VisualStudio.ProjectSystem.VS { }
namespace Microsoft.VisualStudio.ProjectSystem.VS.Designers { }
namespace Microsoft.VisualStudio.ProjectSystem.VS.Properties { }
namespace Microsoft.VisualStudio.ProjectSystem.VS.Utilities { }
namespace Microsoft.VisualStudio.ProjectSystem.VS.Tasks { }
