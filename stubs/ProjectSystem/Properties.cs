// Stand-in for the Visual Studio project-system host: the rule catalog, and rules bound to the
// project or to one of its items, whose properties read the values of the project file.
namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Build.Framework.XamlTypes;

    public interface IProjectPropertiesContext
    {
        bool IsProjectFile { get; }

        string File { get; }

        string ItemType { get; }

        string ItemName { get; }
    }

    public interface IPropertyPagesCatalog
    {
        /// <summary>The named rule bound to the context, or null where the catalog holds no rule of that name.</summary>
        IRule BindToContext(string schemaName, string file, string itemType, string itemName);
    }

    public interface IRule
    {
        string File { get; }

        string ItemType { get; }

        string ItemName { get; }

        /// <summary>Null where the rule declares no such property.</summary>
        IEvaluatedProperty GetProperty(string propertyName);
    }

    public interface IEvaluatedProperty
    {
        string Name { get; }

        Task<string> GetEvaluatedValueAtEndAsync();
    }

    internal class PropertyPagesCatalog : IPropertyPagesCatalog
    {
        private readonly ConfiguredProject project;

        internal PropertyPagesCatalog(ConfiguredProject project)
        {
            this.project = project;
        }

        internal Dictionary<string, Rule> Rules { get; } = new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);

        public IRule BindToContext(string schemaName, string file, string itemType, string itemName)
        {
            return Rules.TryGetValue(schemaName, out Rule rule) ? new BoundRule(project, rule, file, itemType, itemName) : null;
        }
    }

    internal class BoundRule : IRule
    {
        private readonly ConfiguredProject project;
        private readonly Rule rule;

        internal BoundRule(ConfiguredProject project, Rule rule, string file, string itemType, string itemName)
        {
            this.project = project;
            this.rule = rule;
            File = file;
            ItemType = itemType;
            ItemName = itemName;
        }

        public string File { get; }

        public string ItemType { get; }

        public string ItemName { get; }

        public IEvaluatedProperty GetProperty(string propertyName)
        {
            BaseProperty property = rule.Properties.FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Equals(p.Name, propertyName));
            return property == null ? null : new EvaluatedProperty(this, property);
        }

        private class EvaluatedProperty : IEvaluatedProperty
        {
            private readonly BoundRule rule;
            private readonly string persistedName;

            internal EvaluatedProperty(BoundRule rule, BaseProperty property)
            {
                this.rule = rule;
                Name = property.Name;
                // Only the property's own PersistedName is used: its Persistence and any
                // DataSource on the rule play no part, so every value comes from the one project
                // file, whereas the host reads each from the store its data source names.
                persistedName = string.IsNullOrEmpty(property.DataSource?.PersistedName) ? property.Name : property.DataSource.PersistedName;
            }

            public string Name { get; }

            public Task<string> GetEvaluatedValueAtEndAsync()
            {
                return Task.FromResult(rule.project.GetValue(persistedName, rule.ItemType, rule.ItemName));
            }
        }
    }
}
