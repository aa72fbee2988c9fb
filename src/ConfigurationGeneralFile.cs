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
    /// "ConfigurationGeneralFile"
    /// </summary>
    internal class ConfigurationGeneralFile
    {
        /// <summary>
        /// Shared by all instances of this class. After the first successful match, later instances
        /// reuse this parsed Rule instead of reading general_file.xaml again, while still
        /// registering and binding it themselves.
        /// </summary>
        private static Rule deserializedFallbackRule;

        /// <summary>
        /// The name of the schema to look for at runtime to fulfill property access.
        /// </summary>
        internal const string SchemaName = "ConfigurationGeneralFile";

        /// <summary>
        /// The ItemType given in the Rule.DataSource property.
        /// </summary>
        internal const string PrimaryDataSourceItemType = "{AnyType}";

        /// <summary>
        /// The Label given in the Rule.DataSource property.
        /// </summary>
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// The "{ItemType}" property name.
        /// </summary>
        internal const string ItemTypeProperty = "{ItemType}";

        /// <summary>
        /// The "DependentUpon" property name.
        /// </summary>
        internal const string DependentUponProperty = "DependentUpon";

        /// <summary>
        /// The "Visible" property name.
        /// </summary>
        internal const string VisibleProperty = "Visible";

        /// <summary>
        /// The "Link" property name.
        /// </summary>
        internal const string LinkProperty = "Link";

        /// <summary>
        /// Null if the catalogs have no entry for the context, or if null was passed to the IRule
        /// constructor. Every accessor then falls back directly.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// Kept so the fallback rule binds to the same file and item as the catalog rule.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        /// <summary>
        /// Left null by the IRule-only constructor, which means no fallback rule is ever built for
        /// that instance.
        /// </summary>
        private Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        private IRule fallbackRule;
        /// <summary>
        /// A per-instance lock guarding the one-time creation of the fallback rule.
        /// </summary>
        private object locker = new
                      object();

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneralFile class for
        /// a specific Rule.
        /// </summary>
        internal ConfigurationGeneralFile(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneralFile class for
        /// a specific ConfiguredProject and its PropertyPagesCatalog.
        /// </summary>
        internal ConfigurationGeneralFile(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName) :
                this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // GetRule in the chained constructor has already run by this point. An unknown context
            // yields a null rule rather than an exception.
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
        /// Initializes a new instance of the ConfigurationGeneralFile class for
        /// a specific IPropertyPagesCatalog and Rule.
        /// </summary>
        internal ConfigurationGeneralFile(IRule rule, Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) :
                this(rule)
        {
            // The field was assigned by the chained constructor. This check stops a null rule
            // before its context properties are read.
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
            // The bound rule's own context is copied so a later fallback targets the same file and
            // item.
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneralFile class for
        /// a specific property context.
        /// </summary>
        internal ConfigurationGeneralFile(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext) :
                this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ConfigurationGeneralFile class for
        /// the project file.
        /// </summary>
        internal ConfigurationGeneralFile(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs) :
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
                // Can be null. The fallback rule is never substituted here.
                return rule;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "{ItemType}" property.
        /// </summary>
        internal IEvaluatedProperty ItemType
        {
            get
            {
                // The catalog-bound rule is tried first. The fallback rule is used when that rule
                // is null or does not define the property. The result is null only when both fail.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(ItemTypeProperty)));
                // A rule supplied by the project may omit this property, and the embedded
                // definition fills the gap.
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(ItemTypeProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "DependentUpon" property.
        /// </summary>
        internal IEvaluatedProperty DependentUpon
        {
            get
            {
                // Same resolution order as ItemType.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(DependentUponProperty)));
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(DependentUponProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "Visible" property.
        /// </summary>
        internal IEvaluatedProperty Visible
        {
            get
            {
                // Same resolution order as ItemType.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(VisibleProperty)));
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(VisibleProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Gets the evaluated value of the "Link" property.
        /// </summary>
        internal IEvaluatedProperty Link
        {
            get
            {
                // Same resolution order as ItemType.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = GeneratedFallbackRule;
                }

                if ((rule == null))
                {
                    return null;
                }

                IEvaluatedProperty priorValue = ((IEvaluatedProperty)(rule.GetProperty(LinkProperty)));
                if (((priorValue == null)
                            && (GeneratedFallbackRule != null)))
                {
                    rule = GeneratedFallbackRule;
                    priorValue = ((IEvaluatedProperty)(rule.GetProperty(LinkProperty)));
                }

                return priorValue;
            }
        }

        /// <summary>
        /// Built on first use and then cached per instance. It stays null, without locking, when no
        /// configured project is available.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                // The unlocked test keeps reads after initialization lock-free.
                if (((fallbackRule == null)
                            && (configuredProject != null)))
                {
                    lock (locker)
                    {
                        // Tested again inside the lock because another thread may have finished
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
        /// With no catalog, a null rule is returned so accessors rely on the fallback.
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
        /// The project file is represented by a null file, the same value the project-level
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
        /// Loads the embedded general_file.xaml rule, registers it with the project's services, and
        /// binds it to this instance's file and item.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if ((configuredProject == null))
            {
                return;
            }

            // The static cache is read into a local, and the remaining steps use that local.
            Rule deserializedRule = deserializedFallbackRule;
            if ((deserializedRule == null))
            {
                System.IO.Stream xamlStream = null;
                System.Reflection.Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                try
                {
                    // GetManifestResourceStream returns null if the assembly has no resource with
                    // this name.
                    xamlStream = thisAssembly.GetManifestResourceStream("XamlRuleToCode:general_file.xaml");
                    IEnumerator<Object> enumerator = ((IProjectSchemaNode)(System.Xaml.XamlServices.Load(xamlStream))).GetSchemaObjects(typeof(Rule)).GetEnumerator();
                    // Iteration ends at the first rule named SchemaName, compared ignoring case.
                    // Any later rules are skipped.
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
                            deserializedRule.Name = "e10f7926-7699-4097-9dda-2ce39571999b";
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
                        // Disposed in finally so the stream is closed even when XAML loading or
                        // the cast throws.
                        xamlStream.Dispose();
                    }
                }
            }

            // This runs on every initialization, including when the Rule came from the static
            // cache, so each configured project's services get the definition.
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(deserializedRule, "FallbackRuleCodeGenerationContext");
            // The memory-only catalog for the same context name holds the definition registered
            // just above.
            IPropertyPagesCatalog catalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // The renamed rule name is used for binding, so it finds this definition rather than a
            // project rule called SchemaName.
            fallbackRule = catalog.BindToContext(deserializedRule.Name, file, itemType, itemName);
        }
    }
    #pragma warning restore 1591
}
