/*
 * Holds the baseline system definitions for version 4.0.0.1. It adds no classifications, meta
 * classes or meta properties, and one selective list built from the OpcUaTransportProfileType enum
 * under a fixed UID. UpdateSystemContent delegates to UpdateModuleDefinition. That method fetches
 * or creates the Module meta class instance keyed by OPCUAModule.ID, sets its name and namespace,
 * writes descriptions for the "de" and "en" languages when they exist, and saves the record. V440
 * derives from this class, so everything here also applies to the later version.
 */
using System;

using CYVIVEX.Data;
using CYVIVEX.Kernel;
using CYVIVEX.Content;

using CYVIVEX.Interface.Module.OPCUA.Configuration;

namespace CYVIVEX.OPCUA
{
    internal class OPCUASystemDefinitions_V400 : SystemDefinitionsBase
    {
        public static readonly Version VERSION = new Version(4, 0, 0, 1);
        public override Version Version { get { return VERSION; } }

        /// <summary>
        /// The fixed value gives the transport profile list the same UID every time the definitions
        /// are built.
        /// </summary>
        Guid OPCUA_TRANSPORT_PROFILE_TYPE_UID = new Guid("F44565A0-3764-455F-B655-AABD2304A445");

        public override CYVIVEXClassList<MetaClass> DefineSystemClassifications(CYVIVEXEnvironment environment)
        {
            // The module contributes no classifications, so an empty list is returned. The two
            // methods below do the same for meta classes and meta properties.
            return new CYVIVEXClassList<MetaClass>();
        }

        public override CYVIVEXClassList<MetaClass> DefineSystemMetaClasses(CYVIVEXEnvironment environment)
        {
            return new CYVIVEXClassList<MetaClass>();
        }

        public override CYVIVEXClassList<MetaProperty> DefineSystemMetaProperties(CYVIVEXEnvironment environment)
        {
            return new CYVIVEXClassList<MetaProperty>();
        }

        public override CYVIVEXClassList<SelectiveList> DefineSystemSelectiveLists(CYVIVEXEnvironment environment)
        {
            CYVIVEXClassList<SelectiveList> selectiveLists = new CYVIVEXClassList<SelectiveList>();
            // The list's entries come from the OpcUaTransportProfileType enum. OPCServerWrapper
            // later checks stored TRANSPORTPROFILETYPE integers against the same enum.
            SystemSelectiveList transportProfileTypeList = new SystemSelectiveList(environment, typeof(OpcUaTransportProfileType));
            // The UID is set after construction so the list carries the fixed identity rather than
            // one assigned by the constructor.
            transportProfileTypeList.SetUID(OPCUA_TRANSPORT_PROFILE_TYPE_UID);
            selectiveLists.Add(transportProfileTypeList);
            return selectiveLists;
        }

        public override void UpdateSystemContent(CYVIVEXEnvironment environment)
        {
            UpdateModuleDefinition(environment);
        }

        protected void UpdateModuleDefinition(CYVIVEXEnvironment environment)
        {
            // The record is addressed by OPCUAModule.ID, which is the same Guid as the plugin's
            // export metadata.
            BaseClass moduleDefinition = environment.GetSystemMetaClass(SystemObjects.SMC_Module).GetOrCreateInstance(OPCUAModule.ID);
            moduleDefinition.Name = "OPCUA";
            moduleDefinition.Namespace = "OPCUA";
            

            int index;
            // A description is written only for a language the language manager resolves to an
            // index. A missing language is skipped without error. Both languages receive the same
            // text.
            if (environment.LanguageManager.TryGetLanguageIndex("de", out index))
            {
                moduleDefinition.SetInternationalDescription(index, "CYVIVEX OPC-UA Plugin. (C) Fentalin GmbH");
            }

            if (environment.LanguageManager.TryGetLanguageIndex("en", out index))
            {
                moduleDefinition.SetInternationalDescription(index, "CYVIVEX OPC-UA Plugin. (C) Fentalin GmbH");
            }

            
            // Saving after all fields are set persists name, namespace and descriptions together.
            moduleDefinition.Save();
        }

    }
}
