/*
 * Gives typed access to the run command, its arguments and the working directory of the
 * project-system rule named by SchemaName. A rule is bound from a catalog for a context and item.
 * Any property it lacks, or all of them when it is null, is read from a fallback rule deserialized
 * from an embedded XAML resource. That fallback is registered with the configured project and
 * bound in a memory-only catalog to the same file and item. The parsed rule is cached statically;
 * each instance builds its bound fallback on first need under its own lock.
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

    internal class ScriptDebugger
    {
        /// <summary>
        /// Static cache of the parsed resource rule, shared across instances; null until a load
        /// finds a rule named like SchemaName.
        /// </summary>
        private static Rule deserializedFallbackRule;
        /// <summary>
        /// Name used for catalog binding and for selecting the rule inside the embedded XAML.
        /// </summary>
        internal const string SchemaName = "ScriptDebugger";
        internal const string PrimaryDataSourceItemType = null;
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// Names searched in the bound rule, then in the fallback rule.
        /// </summary>
        internal const string RunCommandProperty = "RunCommand";
        internal const string RunCommandArgumentsProperty = "RunCommandArguments";
        internal const string RunWorkingDirectoryProperty = "RunWorkingDirectory";

        /// <summary>
        /// Null when no catalog exists for the context; reads then rely on the fallback.
        /// </summary>
        private readonly IRule rule;
        private readonly string file;
        private readonly string itemType;
        private readonly string itemName;
        /// <summary>
        /// Null only via the single-rule constructor, in which case no fallback is ever created.
        /// </summary>
        private readonly ConfiguredProject configuredProject;
        private readonly IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        private object locker = new object();
        /// <summary>
        /// Created lazily; stays null until first needed.
        /// </summary>
        private IRule fallbackRule = null;

        /// <summary>
        /// No project is stored here, so only this rule's own properties can be returned.
        /// </summary>
        internal ScriptDebugger(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// An unknown context gives a null catalog and hence a null rule. The rule is bound in the
        /// chained call before the project argument is checked.
        /// </summary>
        internal ScriptDebugger(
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

            // Used later to bind the fallback to the same file and item.
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;



        }

        /// <summary>
        /// Copies file and item identity from the given rule so a fallback binds in the same place.
        /// </summary>
        internal ScriptDebugger(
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
        /// A project-file context becomes a null file, binding at project level.
        /// </summary>
        internal ScriptDebugger(
           ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// The "Project" context with no file or item gives project-wide values.
        /// </summary>
        internal ScriptDebugger(
             ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        public IRule Rule { get { return this.rule; } }



        /// <summary>
        /// Trace: if the bound rule yields no RunCommand, the fallback rule is built if needed and
        /// queried; null comes back when neither holds an IEvaluatedProperty of that name.
        /// </summary>
        internal IEvaluatedProperty RunCommand
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(RunCommandProperty) as IEvaluatedProperty;

                // This read can create the fallback and register its rule definition with the
                // project.
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(RunCommandProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        /// <summary>
        /// Bound rule first, then fallback, else null.
        /// </summary>
        internal IEvaluatedProperty RunCommandArguments
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(RunCommandArgumentsProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(RunCommandArgumentsProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        /// <summary>
        /// Bound rule first, then fallback, else null.
        /// </summary>
        internal IEvaluatedProperty RunWorkingDirectory
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(RunWorkingDirectoryProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(RunWorkingDirectoryProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }


        /// <summary>
        /// Returns null immediately when there is no project. A creation that leaves the field null
        /// is retried on the next read.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                if (this.fallbackRule == null && this.configuredProject != null)
                {
                    // The finally block releases the lock even when creation throws.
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
        /// A null catalog gives a null rule rather than an exception.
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
        /// The project file maps to a null file; item contexts keep their file.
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
        /// Uses the cached parsed rule or loads it from the embedded resource. It registers the
        /// rule under a fixed context name and binds it by its new name in that context's
        /// memory-only catalog, with this instance's file and item.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }

            // The resource is read only while the static cache is empty.
            var rule = deserializedFallbackRule;
            if (rule == null)
            {
                Stream stream = null;
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                try
                {
                    stream = thisAssembly.GetManifestResourceStream("XamlRuleToCode:ScriptDebugger.xaml");
                    foreach (Rule deserializedrule in ((IProjectSchemaNode)XamlServices.Load(stream)).GetSchemaObjects(typeof(Rule)))
                    {
                        // The first rule named SchemaName, ignoring case, wins; later ones are
                        // ignored.
                        if (rule == null && StringComparer.OrdinalIgnoreCase.Equals(deserializedrule.Name, SchemaName))
                        {
                            rule = deserializedrule;
                            // Renamed to a fixed identifier; the bind below looks the rule up by
                            // this name.
                            rule.Name = "c2013310-a8c2-44c9-ad91-250384d65b6f";
                            deserializedFallbackRule = rule;
                        }
                    }
                }
                finally
                {
                    // Disposes the stream whether parsing succeeded or threw.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }

            // Must precede fetching the memory-only catalog for this context name so the rule is
            // there to bind.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // A null result is retried by GeneratedFallbackRule on its next read.
            this.fallbackRule = catalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);

        }
    }
}
