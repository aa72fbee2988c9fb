#pragma warning disable 1591

namespace cmajor
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Xml.Serialization;
    using System.Runtime.CompilerServices;
    using Microsoft.Build.Framework.XamlTypes;
    using System.Collections.Immutable;
    using Microsoft.VisualStudio.ProjectSystem.Properties;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.VS.Properties;
    using Microsoft.VisualStudio.ProjectSystem.VS.Designers;
    using Microsoft.VisualStudio.ProjectSystem.VS.Utilities;
    using Microsoft.VisualStudio.ProjectSystem.VS.Tasks;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// Strongly-typed view of the evaluated values in a rule called:
    /// "ConfigurationGeneral"
    /// </summary>
    internal class ConfigurationGeneral
    {
        /// <summary>
        /// Shared by every instance of this class. Once it is set, later fallback setups reuse the
        /// parsed Rule and skip reading the embedded XAML, but they still register and bind it.
        /// </summary>
        private static Rule deserializedFallbackRule;

        /// <summary>
        /// The name of the schema to look for at runtime to fulfill property access.
        /// </summary>
        internal const string SchemaName = "ConfigurationGeneral";

        /// <summary>
        /// The ItemType given in the Rule.DataSource property.
        /// </summary>
        internal const string PrimaryDataSourceItemType = null;

        /// <summary>
        /// The Label given in the Rule.DataSource property.
        /// </summary>
        internal const string PrimaryDataSourceLabel = "Configuration";

        /// <summary>
        /// The "StartItem" property name.
        /// </summary>
        internal const string StartItemProperty = "StartItem";

        /// <summary>
        /// The "ProjectGuid" property name.
        /// </summary>
        internal const string ProjectGuidProperty = "ProjectGuid";

        /// <summary>
        /// The "ShowAllFiles" property name.
        /// </summary>
        internal const string ShowAllFilesProperty = "ShowAllFiles";

        /// <summary>
        /// The "AutoRefresh" property name.
        /// </summary>
        internal const string AutoRefreshProperty = "AutoRefresh";

        /// <summary>
        /// Null when the catalog map has no entry for the requested context, or when the
        /// single-argument constructor received null. Accessors then go straight to the fallback
        /// rule.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// File, item type and item name are kept so the fallback rule can be bound to the same
        /// context as the catalog rule.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        /// <summary>
        /// Null only for the single-argument IRule constructor. In that case no fallback rule is
        /// ever created, and accessors depend entirely on the given rule.
        /// </summary>
        private Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        private IRule fallbackRule;
        /// <summary>
        /// The lock is per instance, so concurrent property reads on one instance build the
        /// fallback only once.
        /// </summary>
        private object locker = new
                      object();

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneral class for
        /// a specific Rule.
        /// </summary>
        internal ConfigurationGeneral(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneral class for
        /// a specific ConfiguredProject and its PropertyPagesCatalog.
        /// </summary>
        internal ConfigurationGeneral(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName) :
                this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // The catalog lookup in the chained constructor has already run when this check fires.
            // A context missing from catalogs yields a null rule, not an exception.
            if ((configuredProject == null))
            {
                throw new ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneral class for
        /// a specific IPropertyPagesCatalog and Rule.
        /// </summary>
        internal ConfigurationGeneral(IRule rule, Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) :
                this(rule)
        {
            // The chained constructor has already stored the argument. This check rejects null
            // before File, ItemType and ItemName are read from it.
            if ((rule == null))
            {
                throw new ArgumentNullException("rule");
            }

            if ((configuredProject == null))
            {
                throw new ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;
            this.rule = rule;
            // The context comes from the bound rule so a later fallback rule targets the same file
            // and item.
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneral class for
        /// a specific property context.
        /// </summary>
        internal ConfigurationGeneral(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext) :
                this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneral class for
        /// the project file.
        /// </summary>
        internal ConfigurationGeneral(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs) :
                this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        /// <summary>
        /// Gets the rule that this instance is bound to.
        /// </summary>
        public IRule Rule
        {
            get
            {
                // May be null. Unlike the property accessors, this getter does not substitute the
                // fallback rule.
                return rule;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "StartItem" property.
        /// </summary>
        internal IEvaluatedProperty StartItem
        {
            get
            {
                // Resolution order is the catalog-bound rule first, then the fallback rule. The
                // fallback is used when the bound rule is null or lacks the property. The result
                // is null only when neither yields a value.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(StartItemProperty)));
                // A project-supplied rule may not declare this property. The built-in definition
                // supplies it then.
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(StartItemProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "ProjectGuid" property.
        /// </summary>
        internal IEvaluatedProperty ProjectGuid
        {
            get
            {
                // Same resolution order as StartItem.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(ProjectGuidProperty)));
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(ProjectGuidProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "ShowAllFiles" property.
        /// </summary>
        internal IEvaluatedProperty ShowAllFiles
        {
            get
            {
                // Same resolution order as StartItem.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(ShowAllFilesProperty)));
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(ShowAllFilesProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "AutoRefresh" property.
        /// </summary>
        internal IEvaluatedProperty AutoRefresh
        {
            get
            {
                // Same resolution order as StartItem.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(AutoRefreshProperty)));
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(AutoRefreshProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Created lazily on first need and then kept for the life of the instance. It stays null,
        /// without taking the lock, when there is no configured project.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                // The unlocked check keeps reads after initialization free of locking.
                if (((fallbackRule == null)
                            && (configuredProject != null)))
                {
                    lock (locker)
                    {
                        // Checked again under the lock because another thread may have completed
                        // initialization while this one waited.
                        if ((fallbackRule == null))
                        {
                            InitializeFallbackRule();
                        }
                    }
                }

                return fallbackRule;
            }
        }

        /// <summary>
        /// A missing catalog gives a null rule instead of throwing, which leaves the accessors to
        /// use the fallback.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if ((catalog == null))
            {
                return null;
            }

            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// The project file itself is addressed with a null file, matching what the project-level
        /// constructor passes.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }

            return propertiesContext.File;
        }

        /// <summary>
        /// Builds the fallback from the XAML embedded in this assembly, registers it with the
        /// project's services, and binds it to this instance's file and item.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if ((configuredProject == null))
            {
                return;
            }

            // The static field is read into a local, and later steps use the local.
            Rule deserializedRule = deserializedFallbackRule;
            if ((deserializedRule == null))
            {
                System.IO.Stream xamlStream = null;
                System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                try
                {
                    // GetManifestResourceStream returns null when no resource has this name.
                    xamlStream = thisAssembly.GetManifestResourceStream("XamlRuleToCode:general.xaml");
                    IEnumerator<Object> enumerator = ((IProjectSchemaNode)(System.Xaml.XamlServices.Load(xamlStream))).GetSchemaObjects(typeof(Rule)).GetEnumerator();
                    // The loop stops at the first rule whose name matches SchemaName, ignoring
                    // case. Later rules in the file are not examined.
                    while (((deserializedRule == null)
                                && enumerator.MoveNext()))
                    {
                        Rule rule_loopVariable = ((Rule)(enumerator.Current));
                        if (StringComparer.OrdinalIgnoreCase.Equals(rule_loopVariable.Name, SchemaName))
                        {
                            deserializedRule = rule_loopVariable;

                            // update the rule's Name property to include the iteration ID
                            // This ID will ensure that the property can be uniquely identified
                            // and the right rule can be found when querying information.
                            deserializedRule.Name = "12e3ad5d-8016-462c-9e1a-c673aaf237c5";
                            // cache the rule in a static variable, so we don't incur the
                            // cost of deserializing it the next time it is accessed
                            deserializedFallbackRule = deserializedRule;
                        }
                    }
                }
                finally
                {
                    if ((xamlStream != null))
                    {
                        // Disposed in finally so the resource stream is released even when loading
                        // or the cast throws.
                        xamlStream.Dispose();
                    }
                }
            }

            // Registration runs on every initialization, whether or not the Rule came from the
            // static cache. This way each configured project's services receive the definition.
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(deserializedRule, "FallbackRuleCodeGenerationContext");
            // The memory-only catalog for this same context name is the one holding the
            // registration just made.
            IPropertyPagesCatalog catalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binding uses the renamed rule name, so it resolves to this definition and not to a
            // project rule named SchemaName.
            fallbackRule = catalog.BindToContext(deserializedRule.Name, file, itemType, itemName);
        }
    }
    #pragma warning restore 1591
}
