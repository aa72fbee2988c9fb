/*
 * Gives typed access to the item metadata (identity, full path, visibility, dependent-upon, link)
 * of the project-system rule named by SchemaName. The rule is bound from a catalog for a context
 * and item. When it is absent or lacks a property, a getter consults a fallback rule parsed from
 * an embedded XAML resource. That rule is registered with the configured project and bound in a
 * memory-only catalog to the same file and item. The parsed rule is cached statically for all
 * instances, while each instance's bound fallback is created on demand under a per-instance lock,
 * and only when a project was supplied.
 */
namespace cmajor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Framework.XamlTypes;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.ProjectSystem.Designers;
    using Microsoft.VisualStudio.ProjectSystem.VS.Designers;
    using Microsoft.VisualStudio.ProjectSystem.VS.Properties;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.ProjectSystem.VS;
    using System.Xaml;

    internal class CmajorSourceRules
    {
        /// <summary>
        /// Shared by all instances of this class; filled by the first resource load that finds a
        /// rule named like SchemaName.
        /// </summary>
        private static Rule deserializedFallbackRule;
        /// <summary>
        /// Name bound in the project catalog and matched, case-insensitively, against rules in the
        /// embedded XAML.
        /// </summary>
        internal const string SchemaName = "Cm";
        internal const string PrimaryDataSourceItemType = "CmCompile";
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// Property names searched first in the bound rule and then in the fallback; they must
        /// match names in the rule schema.
        /// </summary>
        internal const string IdentityProperty = "Identity";
        internal const string FullPathProperty = "FullPath";
        internal const string VisibleProperty = "Visible";
        internal const string DependentUponProperty = "DependentUpon";
        internal const string LinkProperty = "Link";

        /// <summary>
        /// Null when the context has no catalog, which sends every property read to the fallback
        /// rule.
        /// </summary>
        private readonly IRule rule;
        private readonly string file;
        private readonly string itemType;
        private readonly string itemName;
        /// <summary>
        /// Required by every constructor except the single-rule one; without it no fallback can be
        /// built.
        /// </summary>
        private readonly ConfiguredProject configuredProject;
        private readonly IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        private object locker = new object();
        /// <summary>
        /// Built lazily by GeneratedFallbackRule; null until first needed.
        /// </summary>
        private IRule fallbackRule = null;

        /// <summary>
        /// Getters of an instance made this way see only this rule's properties, or null everywhere
        /// if the rule is null.
        /// </summary>
        internal CmajorSourceRules(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// The chained call looks the context up in the catalogs; a missing key gives a null
        /// catalog and so a null rule. Binding happens before configuredProject is checked.
        /// </summary>
        internal CmajorSourceRules(
             ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            string file,
            string itemType,
            string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");

            }

            this.configuredProject = configuredProject;
            this.catalogs = catalogs;

            // Kept for InitializeFallbackRule, which binds the fallback rule to the same file and
            // item.
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;



        }

        /// <summary>
        /// File and item identity come from the supplied rule, so any fallback binds where that
        /// rule is bound.
        /// </summary>
        internal CmajorSourceRules(
            IRule rule,
            ConfiguredProject configuredProject) : this(rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");

            }

            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");

            }

            this.configuredProject = configuredProject;

            this.rule = rule;
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// GetContextFile turns a project-file context into a null file; an item context keeps its
        /// own file.
        /// </summary>
        internal CmajorSourceRules(
           ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Project-level binding: the "Project" context with no file, item type or item name.
        /// </summary>
        internal CmajorSourceRules(
             ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        public IRule Rule { get { return this.rule; } }



        /// <summary>
        /// Trace: a bound rule without an Identity property gives null, so the fallback is created
        /// if needed and asked for Identity. If that is also null, or not an IEvaluatedProperty,
        /// null is returned.
        /// </summary>
        internal IEvaluatedProperty Identity
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(IdentityProperty) as IEvaluatedProperty;

                // This read may build the fallback rule, which registers a definition with the
                // project as a side effect.
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(IdentityProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        /// <summary>
        /// Bound rule first, then fallback, else null, as for Identity.
        /// </summary>
        internal IEvaluatedProperty FullPath
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(FullPathProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(FullPathProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        /// <summary>
        /// Same two-step lookup as the other properties.
        /// </summary>
        internal IEvaluatedProperty Visible
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(VisibleProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(VisibleProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        /// <summary>
        /// Same two-step lookup as the other properties.
        /// </summary>
        internal IEvaluatedProperty DependentUpon
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(DependentUponProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(DependentUponProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        /// <summary>
        /// Same two-step lookup as the other properties.
        /// </summary>
        internal IEvaluatedProperty Link
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(LinkProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(LinkProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }


        /// <summary>
        /// Without a project this returns null at once and never locks. A failed creation leaves
        /// the field null, so the next read locks and tries again.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                if (this.fallbackRule == null && this.configuredProject != null)
                {
                    // Monitor.Exit in finally frees the lock even if creation throws.
                    Monitor.Enter(locker);
                    try
                    {
                        // Test again to avoid race condition.
                        if (this.fallbackRule == null)
                        {
                            InitializeFallbackRule();
                        }
                    }
                    finally
                    {
                        Monitor.Exit(locker);
                    }
                }

                return this.fallbackRule;
            }
        }
        /// <summary>
        /// A null catalog maps to a null rule, which makes the getters use the fallback.
        /// </summary>
        private static
        IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }

            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// A project-file context maps to a null file so binding targets the project itself.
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
        /// Obtains the parsed rule from the static cache or from the embedded resource. It
        /// registers the rule with the project's additional rule definitions under a fixed context
        /// name. It then binds it in the memory-only catalog of that name to this instance's file
        /// and item.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }

            // Reading the resource is skipped once the static cache holds a rule.
            var rule = deserializedFallbackRule;
            if (rule == null)
            {
                Stream stream = null;
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                try
                {
                    // Resource name under which Cm.xaml is embedded in this assembly.
                    stream = thisAssembly.GetManifestResourceStream("XamlRuleToCode:Cm.xaml");
                    foreach (Rule deserializedrule in ((IProjectSchemaNode)XamlServices.Load(stream)).GetSchemaObjects(typeof(Rule)))
                    {
                        // Takes only the first rule whose name equals SchemaName, ignoring case;
                        // any further matches are skipped.
                        if (rule == null && StringComparer.OrdinalIgnoreCase.Equals(deserializedrule.Name, SchemaName))
                        {
                            rule = deserializedrule;
                            // Renamed to a fixed identifier before registration; BindToContext
                            // below finds the rule by this name, so this step must come first.
                            rule.Name = "4c8de2e9-dd56-421c-a73b-bfa5242f6997";
                            deserializedFallbackRule = rule;
                        }
                    }
                }
                finally
                {
                    // Closes the resource stream on success and on failure alike.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }

            // Registration precedes fetching the memory-only catalog for the same context name so
            // the bind can find the rule.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // A null result here makes GeneratedFallbackRule retry on its next read.
            this.fallbackRule = catalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);

        }
    }
}
