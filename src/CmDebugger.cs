/*
 * Gives typed access to the debugger launch settings (command, arguments, working directory,
 * attach flag) of the project-system rule named by SchemaName. An instance binds that rule from a
 * property-pages catalog for a context, file and item. Each getter reads the bound rule first,
 * then a fallback rule when the bound one is absent or lacks the property. The fallback comes from
 * a XAML resource embedded in this assembly; it is parsed into a static cache, registered with the
 * configured project, and bound in a memory-only catalog to the same file and item. Each instance
 * builds its fallback lazily under its own lock.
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

    internal class CmDebugger
    {
        /// <summary>
        /// Parsed resource rule shared by every instance of this class; null until a load finds a
        /// rule whose name matches SchemaName.
        /// </summary>
        private static Rule deserializedFallbackRule;
        /// <summary>
        /// Used both to bind against the project catalog and to pick the matching rule out of the
        /// embedded XAML.
        /// </summary>
        internal const string SchemaName = "CmDebugger";
        internal const string PrimaryDataSourceItemType = null;
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// Names looked up first in the bound rule and then in the fallback rule, so they must
        /// match property names in the rule schema.
        /// </summary>
        internal const string CmDebuggerCommandProperty = "CmDebuggerCommand";
        internal const string CmDebuggerCommandArgumentsProperty = "CmDebuggerCommandArguments";
        internal const string CmDebuggerWorkingDirectoryProperty = "CmDebuggerWorkingDirectory";
        internal const string CmDebuggerDebuggerAttachProperty = "CmDebuggerDebuggerAttach";

        /// <summary>
        /// May be null, for instance when the requested context has no catalog; every getter then
        /// goes straight to the fallback rule.
        /// </summary>
        private readonly IRule rule;
        /// <summary>
        /// Kept so the fallback rule can be bound to the same file and item as the primary rule.
        /// </summary>
        private readonly string file;
        private readonly string itemType;
        private readonly string itemName;
        /// <summary>
        /// Null only through the single-rule constructor, and then no fallback rule is ever built.
        /// </summary>
        private readonly ConfiguredProject configuredProject;
        private readonly IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        private object locker = new object();
        /// <summary>
        /// Stays null until the first getter needs it.
        /// </summary>
        private IRule fallbackRule = null;

        /// <summary>
        /// With no project set, getters can only return what this rule holds, or null when the rule
        /// is null.
        /// </summary>
        internal CmDebugger(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// GetValueOrDefault gives a null catalog for an unknown context, so GetRule yields a null
        /// rule and the properties come only from the fallback. Binding runs in the chained call,
        /// before the project check below.
        /// </summary>
        internal CmDebugger(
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

            // Read later by InitializeFallbackRule to bind the fallback to the same context.
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;



        }

        /// <summary>
        /// Wraps a rule that is already bound and takes its file, item type and item name from the
        /// rule itself, so a fallback binds to the same context.
        /// </summary>
        internal CmDebugger(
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
        /// A project-file context becomes a null file through GetContextFile, so binding then
        /// targets the project rather than an item.
        /// </summary>
        internal CmDebugger(
           ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Binds the "Project" context with no file or item, giving project-level values.
        /// </summary>
        internal CmDebugger(
             ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        public IRule Rule { get { return this.rule; } }



        /// <summary>
        /// Trace: if the bound rule has no CmDebuggerCommand, GetProperty returns null and the
        /// fallback rule is asked for the same name; if both fail the result is null. A property
        /// that is not an IEvaluatedProperty counts as missing because of the as cast.
        /// </summary>
        internal IEvaluatedProperty CmDebuggerCommand
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(CmDebuggerCommandProperty) as IEvaluatedProperty;

                // Reading GeneratedFallbackRule can trigger its one-time creation, which registers
                // a rule definition with the project.
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(CmDebuggerCommandProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        /// <summary>
        /// Same order as CmDebuggerCommand: bound rule, then fallback, else null.
        /// </summary>
        internal IEvaluatedProperty CmDebuggerCommandArguments
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(CmDebuggerCommandArgumentsProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(CmDebuggerCommandArgumentsProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        internal IEvaluatedProperty CmDebuggerWorkingDirectory
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(CmDebuggerWorkingDirectoryProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(CmDebuggerWorkingDirectoryProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }
        internal IEvaluatedProperty CmDebuggerDebuggerAttach
        {
            get
            {
                var rule = this.rule;
                if (rule == null) { rule = this.GeneratedFallbackRule; }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = rule.GetProperty(CmDebuggerDebuggerAttachProperty) as IEvaluatedProperty;

                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = rule.GetProperty(CmDebuggerDebuggerAttachProperty) as IEvaluatedProperty;
                }

                return property;
            }
        }


        /// <summary>
        /// Returns null without locking when no project is set. If creation leaves the field null,
        /// each later read takes the lock and tries again.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                if (this.fallbackRule == null && this.configuredProject != null)
                {
                    // Monitor.Exit in finally releases the lock even if loading the resource
                    // throws.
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
        /// A missing catalog gives null instead of an exception, leaving the properties to the
        /// fallback.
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
        /// For the project file itself the file is null; for an item context the context's file is
        /// used.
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
        /// Takes the parsed rule from the static cache or reads the embedded resource. It then
        /// registers that rule under a fixed context name and binds it, by its new name, in the
        /// memory-only catalog for that name, using this instance's file and item.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }

            // A cache hit skips reading and parsing the resource.
            var rule = deserializedFallbackRule;
            if (rule == null)
            {
                Stream stream = null;
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                try
                {
                    stream = thisAssembly.GetManifestResourceStream("XamlRuleToCode:CmDebugger.xaml");
                    foreach (Rule deserializedrule in ((IProjectSchemaNode)XamlServices.Load(stream)).GetSchemaObjects(typeof(Rule)))
                    {
                        // Only the first rule whose name equals SchemaName, ignoring case, is
                        // taken; later matches are ignored.
                        if (rule == null && StringComparer.OrdinalIgnoreCase.Equals(deserializedrule.Name, SchemaName))
                        {
                            rule = deserializedrule;
                            // Renamed to a fixed identifier before registration; the bind below
                            // looks the rule up by this new name.
                            rule.Name = "731ec665-c524-412d-af61-37e13d942954";
                            deserializedFallbackRule = rule;
                        }
                    }
                }
                finally
                {
                    // The stream is closed whether parsing succeeds or throws.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }

            // Registered first so that the memory-only catalog fetched next, under the same
            // context name, can bind this rule.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // If this bind gives null, the next read of GeneratedFallbackRule retries.
            this.fallbackRule = catalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);

        }
    }
}
