/*
 * Checks each rule class against a small project file that a test writes to its own temporary
 * directory and opens through ConfiguredProject. Most cases run twice: once reading through the
 * rule embedded in the library, and once with a copy of that rule listed by the project. Both runs
 * must give the same values. Further cases cover the project's rule taking precedence, a property
 * missing from a bound rule, a context with no catalog, item paths written with backslashes, and
 * rule classes made without a project. Open writes and loads the project, Catalogs builds the
 * context map the rule classes take, and Item picks the context of one item.
 */
namespace cmajor.Tests
{
    using System;
    using System.Collections.Immutable;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;
    using Xunit;

    /// <summary>
    /// Each rule class read as the extension reads it: a project opened by the host, the host's
    /// "Project" and "File" catalogs, and the project's own rule where it lists one
    /// (ownRule), else the rule embedded in the library.
    /// </summary>
    public class RuleClassTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh directory, and xUnit makes a new instance for each test case,
        /// so the two runs of a theory never share files.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public RuleClassTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            // Deletes recursively, removing the project file and any copied or written rule files
            // with it.
            Directory.Delete(directory, true);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ConfigurationGeneralReadsTheProjectsProperties(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<PropertyGroup Label='Configuration'><StartItem>main.cm</StartItem><ProjectGuid>{5F0E1C2A-0000-4000-8000-000000000001}</ProjectGuid>" +
                "<ShowAllFiles>true</ShowAllFiles><AutoRefresh>false</AutoRefresh></PropertyGroup>",
                ownRule ? "general.xaml" : null);
            var rules = new ConfigurationGeneral(project, Catalogs(project));
            // Rule is non-null exactly when the project lists its own rule, which Open registers
            // only for ownRule; the reads below must agree either way.
            Assert.Equal(ownRule, rules.Rule != null);
            Assert.Equal("main.cm", await Value(rules.StartItem));
            Assert.Equal("{5F0E1C2A-0000-4000-8000-000000000001}", await Value(rules.ProjectGuid));
            // Values come back as the text in the file, so booleans are compared as the strings
            // "true" and "false".
            Assert.Equal("true", await Value(rules.ShowAllFiles));
            Assert.Equal("false", await Value(rules.AutoRefresh));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task SourceControlReadsTheProjectsProperties(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<PropertyGroup Label='Globals'><SccProjectName>rules</SccProjectName><SccProvider>git</SccProvider>" +
                "<SccAuxPath>aux</SccAuxPath><SccLocalPath>local</SccLocalPath></PropertyGroup>",
                ownRule ? "scc.xaml" : null);
            var rules = new SourceControl(project, Catalogs(project));
            Assert.Equal(ownRule, rules.Rule != null);
            Assert.Equal("rules", await Value(rules.SccProjectName));
            Assert.Equal("git", await Value(rules.SccProvider));
            Assert.Equal("aux", await Value(rules.SccAuxPath));
            Assert.Equal("local", await Value(rules.SccLocalPath));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task CmDebuggerReadsTheProjectsProperties(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<PropertyGroup><CmDebuggerCommand>cmdb</CmDebuggerCommand><CmDebuggerCommandArguments>main.cmp</CmDebuggerCommandArguments>" +
                "<CmDebuggerWorkingDirectory>bin</CmDebuggerWorkingDirectory><CmDebuggerDebuggerAttach>true</CmDebuggerDebuggerAttach></PropertyGroup>",
                ownRule ? "CmDebugger.xaml" : null);
            var rules = new CmDebugger(project, Catalogs(project));
            Assert.Equal(ownRule, rules.Rule != null);
            Assert.Equal("cmdb", await Value(rules.CmDebuggerCommand));
            Assert.Equal("main.cmp", await Value(rules.CmDebuggerCommandArguments));
            Assert.Equal("bin", await Value(rules.CmDebuggerWorkingDirectory));
            Assert.Equal("true", await Value(rules.CmDebuggerDebuggerAttach));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ScriptDebuggerReadsTheProjectsProperties(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<PropertyGroup><RunCommand>cmrun</RunCommand><RunCommandArguments>--verbose</RunCommandArguments>" +
                "<RunWorkingDirectory>out</RunWorkingDirectory></PropertyGroup>",
                ownRule ? "ScriptDebugger.xaml" : null);
            var rules = new ScriptDebugger(project, Catalogs(project));
            Assert.Equal(ownRule, rules.Rule != null);
            Assert.Equal("cmrun", await Value(rules.RunCommand));
            Assert.Equal("--verbose", await Value(rules.RunCommandArguments));
            Assert.Equal("out", await Value(rules.RunWorkingDirectory));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ConfigurationGeneralFileReadsAnItemsMetadata(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<ItemGroup><None Include='notes.txt'><DependentUpon>main.cm</DependentUpon><Visible>false</Visible><Link>doc/notes.txt</Link></None></ItemGroup>",
                ownRule ? "general_file.xaml" : null);
            // The item is passed as the context, and "File" names the catalog that Open registered
            // the item rule under.
            var rules = new ConfigurationGeneralFile(project, Catalogs(project), "File", Item(project, "None"));
            Assert.Equal(ownRule, rules.Rule != null);
            // The expected "None" is the item's element name, which ConfiguredProject stores as
            // metadata under "{ItemType}"; the file gives no ItemType element of its own.
            Assert.Equal("None", await Value(rules.ItemType));
            Assert.Equal("main.cm", await Value(rules.DependentUpon));
            Assert.Equal("false", await Value(rules.Visible));
            Assert.Equal("doc/notes.txt", await Value(rules.Link));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task CmajorSourceRulesReadsACmCompileItem(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<ItemGroup><CmCompile Include='main.cm'><Visible>true</Visible><DependentUpon>main.cmp</DependentUpon><Link>src/main.cm</Link></CmCompile></ItemGroup>",
                ownRule ? "Cm.xaml" : null);
            var rules = new CmajorSourceRules(project, Catalogs(project), "File", Item(project, "CmCompile"));
            Assert.Equal(ownRule, rules.Rule != null);
            Assert.Equal("main.cm", await Value(rules.Identity));
            // ConfiguredProject builds FullPath from the project's directory and the Include, so
            // it must match the temporary directory joined with main.cm.
            Assert.Equal(Path.Combine(directory, "main.cm"), await Value(rules.FullPath));
            Assert.Equal("true", await Value(rules.Visible));
            Assert.Equal("main.cmp", await Value(rules.DependentUpon));
            Assert.Equal("src/main.cm", await Value(rules.Link));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task NoneReadsANoneItem(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<ItemGroup><None Include='notes.txt'><Visible>false</Visible><DependentUpon>main.cm</DependentUpon><Link>doc/notes.txt</Link></None></ItemGroup>",
                ownRule ? "none.xaml" : null);
            var rules = new None(project, Catalogs(project), "File", Item(project, "None"));
            Assert.Equal(ownRule, rules.Rule != null);
            Assert.Equal("notes.txt", await Value(rules.Identity));
            Assert.Equal(Path.Combine(directory, "notes.txt"), await Value(rules.FullPath));
            Assert.Equal("false", await Value(rules.Visible));
            Assert.Equal("main.cm", await Value(rules.DependentUpon));
            Assert.Equal("doc/notes.txt", await Value(rules.Link));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task FolderReadsAFolderItem(bool ownRule)
        {
            ConfiguredProject project = Open(
                "<ItemGroup><Folder Include='docs/'><FolderName>docs</FolderName></Folder></ItemGroup>",
                ownRule ? "folder.xaml" : null);
            var rules = new Folder(project, Catalogs(project), "File", Item(project, "Folder"));
            Assert.Equal(ownRule, rules.Rule != null);
            // Identity keeps the Include exactly as written, trailing slash included.
            Assert.Equal("docs/", await Value(rules.Identity));
            Assert.Equal(Path.Combine(directory, "docs/"), await Value(rules.FullPath));
            Assert.Equal("docs", await Value(rules.FolderName));
        }

        [Fact]
        public async Task AnItemWrittenWithBackslashesBesideAnItemRemovalReadsTheFilesFullPath()
        {
            // The Remove element has no Include, so ConfiguredProject skips it and None yields no
            // item; Item would throw if asked for one.
            ConfiguredProject project = Open("<ItemGroup><CmCompile Include='src\\main.cm' /><None Remove='obj\\**' /></ItemGroup>");
            var rules = new CmajorSourceRules(project, Catalogs(project), "File", Item(project, "CmCompile"));
            // Identity keeps the backslash, while FullPath turns it into the platform separator:
            // src\main.cm becomes the temporary directory, then src, then main.cm.
            Assert.Equal("src\\main.cm", await Value(rules.Identity));
            Assert.Equal(Path.Combine(directory, "src", "main.cm"), await Value(rules.FullPath));
        }

        [Fact]
        public async Task TheProjectsOwnRuleIsReadBeforeTheEmbeddedOne()
        {
            // The project's rule persists SccProvider as ProviderName; SccAuxPath it lacks.
            File.WriteAllText(Path.Combine(directory, "scc.xaml"),
                "<Rule Name='SourceControl' xmlns='http://schemas.microsoft.com/build/2009/properties'>" +
                "<StringProperty Name='SccProvider'><StringProperty.DataSource><DataSource PersistedName='ProviderName' />" +
                "</StringProperty.DataSource></StringProperty></Rule>");
            // The file holds a value under both names, so "own" can only come from the project's
            // rule, whose PersistedName is ProviderName, while "embedded" would mean the embedded
            // rule was read. With no Context metadata, the schema is added under "Project".
            ConfiguredProject project = Open(
                "<PropertyGroup><SccProvider>embedded</SccProvider><ProviderName>own</ProviderName><SccAuxPath>aux</SccAuxPath></PropertyGroup>" +
                "<ItemGroup><PropertyPageSchema Include='scc.xaml' /></ItemGroup>");
            var rules = new SourceControl(project, Catalogs(project));
            Assert.Equal("own", await Value(rules.SccProvider));
            // Binding the project's rule gives no SccAuxPath property, so "aux" shows the read
            // falling through to the embedded rule.
            Assert.Equal("aux", await Value(rules.SccAuxPath));
        }

        [Fact]
        public async Task APropertyThatTheBoundRuleLacksIsReadFromTheEmbeddedRuleForTheSameItem()
        {
            File.WriteAllText(Path.Combine(directory, "none.xaml"),
                "<Rule Name='None' xmlns='http://schemas.microsoft.com/build/2009/properties'><StringProperty Name='Identity' /></Rule>");
            // There are two None items with different Links: reading "second" rather than "first"
            // shows the fallback stays on the item the rule was bound to. The Context metadata
            // puts this rule in the "File" catalog.
            ConfiguredProject project = Open(
                "<ItemGroup><None Include='a.txt'><Link>first</Link></None><None Include='b.txt'><Link>second</Link></None>" +
                "<PropertyPageSchema Include='none.xaml'><Context>File</Context></PropertyPageSchema></ItemGroup>");
            // Binds by hand, with no file path, to the item b.txt; the bound rule keeps the path
            // but reads values only by item type and name.
            IRule bound = Catalogs(project)["File"].BindToContext(None.SchemaName, null, "None", "b.txt");
            var rules = new None(bound, project);
            Assert.Equal("b.txt", await Value(rules.Identity));
            Assert.Equal("second", await Value(rules.Link));
        }

        [Fact]
        public async Task AContextWithoutACatalogReadsTheEmbeddedRule()
        {
            ConfiguredProject project = Open("<PropertyGroup><RunCommand>cmrun</RunCommand></PropertyGroup>");
            // An empty map offers no catalog for any context, so Rule stays null and the value
            // still comes through the embedded rule.
            var rules = new ScriptDebugger(project, ImmutableDictionary<string, IPropertyPagesCatalog>.Empty);
            Assert.Null(rules.Rule);
            Assert.Equal("cmrun", await Value(rules.RunCommand));
        }

        [Fact]
        public void WithoutAConfiguredProjectAReadGivesNull()
        {
            // With a null project each read gives null instead of a value or an exception, across
            // all eight rule classes.
            Assert.Null(new ConfigurationGeneral(null).StartItem);
            Assert.Null(new ConfigurationGeneralFile(null).Link);
            Assert.Null(new CmajorSourceRules(null).Identity);
            Assert.Null(new CmDebugger(null).CmDebuggerCommand);
            Assert.Null(new ScriptDebugger(null).RunCommand);
            Assert.Null(new Folder(null).FolderName);
            Assert.Null(new None(null).Link);
            Assert.Null(new SourceControl(null).SccProvider);
        }

        /// <summary>
        /// Writes a project file with the given body and opens it. With ownRule the project lists a
        /// copy of that embedded rule as its own PropertyPageSchema, under the context that the
        /// rule is bound in: "File" for an item's rule, else "Project".
        /// </summary>
        private ConfiguredProject Open(string body, string ownRule = null)
        {
            if (ownRule != null)
            {
                // The embedded rule is found by the resource name "XamlRuleToCode:" plus ownRule;
                // GetManifestResourceStream returns null for a name that is not there, so a wrong
                // name fails at CopyTo.
                using (Stream rule = typeof(ConfigurationGeneral).Assembly.GetManifestResourceStream("XamlRuleToCode:" + ownRule))
                using (Stream copy = File.Create(Path.Combine(directory, ownRule)))
                {
                    rule.CopyTo(copy);
                }

                // The context is inferred from the body: an item test's body has an ItemGroup,
                // giving "File", and a property-only body gives "Project". A project rule tested
                // with an ItemGroup in its body would be registered under "File".
                string context = body.Contains("<ItemGroup>") ? "File" : "Project";
                body += $"<ItemGroup><PropertyPageSchema Include='{ownRule}'><Context>{context}</Context></PropertyPageSchema></ItemGroup>";
            }

            // The project file always has the same name, and each test calls Open once.
            string path = Path.Combine(directory, "rules.cmproj");
            File.WriteAllText(path, "<Project>" + body + "</Project>");
            return new ConfiguredProject(path);
        }

        private static ImmutableDictionary<string, IPropertyPagesCatalog> Catalogs(ConfiguredProject project)
        {
            // Both entries come from the project's single RuleCatalogs; asking for a context
            // creates an empty catalog if no rule was added under it.
            return ImmutableDictionary<string, IPropertyPagesCatalog>.Empty
                .Add("Project", project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("Project"))
                .Add("File", project.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("File"));
        }

        private static IProjectPropertiesContext Item(ConfiguredProject project, string itemType)
        {
            // Single requires exactly one item of the type asked for; zero or two throw.
            return project.Items.Single(item => item.ItemType == itemType);
        }

        private static Task<string> Value(IEvaluatedProperty property)
        {
            return property.GetEvaluatedValueAtEndAsync();
        }
    }
}
