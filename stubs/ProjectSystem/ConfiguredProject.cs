// Stand-in for the Visual Studio project-system host (the Microsoft.VisualStudio.ProjectSystem
// assembly ships only inside Visual Studio). It reads one MSBuild project file: its properties,
// its items with their metadata, and the rule files that it lists as PropertyPageSchema items.
namespace Microsoft.VisualStudio.ProjectSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Build.Framework.XamlTypes;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    public class ConfiguredProject
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ProjectItem> items = new List<ProjectItem>();

        public ConfiguredProject(string projectFile)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(projectFile));
            XDocument document = XDocument.Load(projectFile);
            // Property elements are taken as written: Condition attributes are ignored and $(...)
            // references are not expanded, whereas MSBuild evaluates conditions and expands
            // references.
            foreach (XElement property in document.Root.Elements().Where(e => e.Name.LocalName == "PropertyGroup").Elements())
            {
                properties[property.Name.LocalName] = property.Value;
            }

            // Only elements with an Include attribute become items, one item each: Remove and
            // Update elements are dropped and wildcards are not expanded, unlike MSBuild, which
            // applies them.
            foreach (XElement item in document.Root.Elements().Where(e => e.Name.LocalName == "ItemGroup").Elements().Where(e => e.Attribute("Include") != null))
            {
                items.Add(new ProjectItem(item, directory));
            }

            Services = new ProjectServices(this);
            foreach (ProjectItem schema in items.Where(i => i.ItemType == "PropertyPageSchema"))
            {
                var node = (IProjectSchemaNode)System.Xaml.XamlServices.Load(schema.File);
                string contexts = schema.GetMetadata("Context");
                foreach (Rule rule in node.GetSchemaObjects(typeof(Rule)))
                {
                    foreach (string context in (contexts == "" ? "Project" : contexts).Split(';'))
                    {
                        Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, context.Trim());
                    }
                }
            }
        }

        public ProjectServices Services { get; }

        /// <summary>The project's items, each as the context that binds a rule to it.</summary>
        public IEnumerable<IProjectPropertiesContext> Items => items;

        /// <summary>An item's metadata where the rule is bound to an item, else the project's property.</summary>
        internal string GetValue(string name, string itemType, string itemName)
        {
            if (itemName == null)
            {
                return properties.TryGetValue(name, out string value) ? value : "";
            }

            ProjectItem item = items.FirstOrDefault(i => i.ItemType == itemType && i.ItemName == itemName);
            return item == null ? "" : item.GetMetadata(name);
        }

        private class ProjectItem : IProjectPropertiesContext
        {
            private readonly Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            internal ProjectItem(XElement element, string directory)
            {
                ItemType = element.Name.LocalName;
                ItemName = (string)element.Attribute("Include");
                File = Path.GetFullPath(Path.Combine(directory, ItemName.Replace('\\', Path.DirectorySeparatorChar)));
                foreach (XElement value in element.Elements())
                {
                    metadata[value.Name.LocalName] = value.Value;
                }

                // Only these built-in metadata are set; MSBuild also defines others, such as
                // Filename and Extension.
                metadata["Identity"] = ItemName;
                metadata["FullPath"] = File;
                metadata["{ItemType}"] = ItemType;
            }

            public bool IsProjectFile => false;

            public string File { get; }

            public string ItemType { get; }

            public string ItemName { get; }

            internal string GetMetadata(string name) => metadata.TryGetValue(name, out string value) ? value : "";
        }
    }

    /// <summary>The host's services that the rule classes call: both kinds of rule catalog are one store here.</summary>
    public class ProjectServices
    {
        internal ProjectServices(ConfiguredProject project)
        {
            AdditionalRuleDefinitions = PropertyPagesCatalog = new RuleCatalogs(project);
        }

        public RuleCatalogs AdditionalRuleDefinitions { get; }

        public RuleCatalogs PropertyPagesCatalog { get; }
    }

    /// <summary>The rules of one project, by the context that they were added under.</summary>
    public class RuleCatalogs
    {
        private readonly ConfiguredProject project;
        private readonly Dictionary<string, PropertyPagesCatalog> catalogs = new Dictionary<string, PropertyPagesCatalog>();

        internal RuleCatalogs(ConfiguredProject project)
        {
            this.project = project;
        }

        public void AddRuleDefinition(Rule rule, string context)
        {
            Catalog(context).Rules[rule.Name] = rule;
        }

        public IPropertyPagesCatalog GetMemoryOnlyCatalog(string context) => Catalog(context);

        private PropertyPagesCatalog Catalog(string context)
        {
            if (!catalogs.TryGetValue(context, out PropertyPagesCatalog catalog))
            {
                catalogs[context] = catalog = new PropertyPagesCatalog(project);
            }

            return catalog;
        }
    }
}
