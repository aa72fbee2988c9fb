/*
 * Runs the rule classes against one project file named on the command line, in the way the
 * extension would inside its host. ConfiguredProject opens the file and loads the file's own rule
 * definitions into catalogs by context, and the "Project" and "File" catalogs are then handed to
 * each rule class. The four project-wide rules are printed first. Then each item follows in file
 * order, under its type and name, with the general file rule and, where its type matches one, the
 * rule class for that type.
 */
namespace cmajor.Example
{
    using System;
    using System.Collections.Immutable;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// Plays the extension and its host: opens a project file with the stand-in host and prints
    /// what each rule class reads from it, for the project and then for each of its items.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            // Exactly one argument is accepted; any other count prints the usage line to standard
            // error and exits with code 2, before any file is opened.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe <project file>");
                return 2;
            }

            var project = new ConfiguredProject(args[0]);
            // Both catalogs are fetched after the project is constructed, because its constructor
            // is what fills them from the file's PropertyPageSchema items.
            ImmutableDictionary<string, IPropertyPagesCatalog> catalogs = ImmutableDictionary<string, IPropertyPagesCatalog>.Empty
                .Add("Project", project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("Project"))
                .Add("File", project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("File"));

            var general = new ConfigurationGeneral(project, catalogs);
            await PrintAsync(ConfigurationGeneral.SchemaName, general.StartItem, general.ProjectGuid, general.ShowAllFiles, general.AutoRefresh);
            var sourceControl = new SourceControl(project, catalogs);
            await PrintAsync(SourceControl.SchemaName, sourceControl.SccProjectName, sourceControl.SccProvider, sourceControl.SccAuxPath, sourceControl.SccLocalPath);
            var debugger = new CmDebugger(project, catalogs);
            await PrintAsync(CmDebugger.SchemaName, debugger.CmDebuggerCommand, debugger.CmDebuggerCommandArguments, debugger.CmDebuggerWorkingDirectory, debugger.CmDebuggerDebuggerAttach);
            var scriptDebugger = new ScriptDebugger(project, catalogs);
            await PrintAsync(ScriptDebugger.SchemaName, scriptDebugger.RunCommand, scriptDebugger.RunCommandArguments, scriptDebugger.RunWorkingDirectory);

            foreach (IProjectPropertiesContext item in project.Items)
            {
                Console.WriteLine();
                Console.WriteLine($"{item.ItemType} {item.ItemName}");
                var file = new ConfigurationGeneralFile(project, catalogs, "File", item);
                await PrintAsync(ConfigurationGeneralFile.SchemaName, file.ItemType, file.DependentUpon, file.Visible, file.Link);
                // Every item is listed, PropertyPageSchema items included; an item whose type
                // matches none of the three cases prints only the general file rule.
                switch (item.ItemType)
                {
                    case CmajorSourceRules.PrimaryDataSourceItemType:
                        var source = new CmajorSourceRules(project, catalogs, "File", item);
                        await PrintAsync(CmajorSourceRules.SchemaName, source.Identity, source.FullPath, source.Visible, source.DependentUpon, source.Link);
                        break;
                    case None.PrimaryDataSourceItemType:
                        var none = new None(project, catalogs, "File", item);
                        await PrintAsync(None.SchemaName, none.Identity, none.FullPath, none.Visible, none.DependentUpon, none.Link);
                        break;
                    case Folder.PrimaryDataSourceItemType:
                        var folder = new Folder(project, catalogs, "File", item);
                        await PrintAsync(Folder.SchemaName, folder.Identity, folder.FullPath, folder.FolderName);
                        break;
                }
            }

            return 0;
        }

        /// <summary>
        /// Properties are awaited and printed one at a time in argument order, each as rule.Name =
        /// value; each entry must be non-null, since its Name is read.
        /// </summary>
        private static async Task PrintAsync(string rule, params IEvaluatedProperty[] properties)
        {
            foreach (IEvaluatedProperty property in properties)
            {
                Console.WriteLine($"{rule}.{property.Name} = {await property.GetEvaluatedValueAtEndAsync()}");
            }
        }
    }
}
