// Stand-in for the CYVIVEX platform, the host program that loads this module and cannot be had
// here: the plug-in, kernel, content and workflow types the module uses, and the little of the
// host's part that runs them (an environment holding meta classes, content and languages, and
// applying a module's system definitions).
using System;
using System.Collections.Generic;
using System.Linq;
using CYVIVEX.Content;
using CYVIVEX.Kernel;

namespace CYVIVEX.Injection
{
    /// <summary>What every plug-in is exported as.</summary>
    public interface ICyvivexPlugin { }

    /// <summary>The host application a plug-in is meant for.</summary>
    public enum TargetApplication
    {
        LiveValueService = 1
    }
}

namespace CYVIVEX.WorkflowBase
{
    /// <summary>Marks a workflow activity of the platform.</summary>
    public interface IUBIKActivity { }

    /// <summary>Marks a workflow activity that holds other activities.</summary>
    public interface IUBIKNestableActivity { }
}

namespace CYVIVEX.WorkflowBase.Attributes
{
    /// <summary>The toolbox category of an activity.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CategoryAttribute : Attribute
    {
        public CategoryAttribute(string category)
        {
            Category = category;
        }

        public string Category { get; private set; }
    }

    /// <summary>The name an activity is shown with.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisplayNameAttribute : Attribute
    {
        public DisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }
}

namespace CYVIVEX.Content
{
    /// <summary>
    /// An object of the environment: a meta class, a UID, a name, a property bag, links to other
    /// objects and descriptions per language.
    /// </summary>
    public class BaseClass
    {
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        readonly Dictionary<string, Guid> _links = new Dictionary<string, Guid>();
        readonly Dictionary<int, string> _descriptions = new Dictionary<int, string>();

        public Guid UID { get; internal set; }
        public string Name { get; set; }
        public string Namespace { get; set; }
        public MetaClass MetaClass { get; internal set; }
        public CYVIVEXEnvironment Environment { get; internal set; }

        public bool TryGetPropertyValue<T>(string propertyName, out T value)
        {
            if (_properties.TryGetValue(propertyName, out object stored) && stored is T typed)
            {
                value = typed;
                return true;
            }
            value = default(T);
            return false;
        }

        public bool TrySetPropertyValue<T>(string propertyName, T value)
        {
            _properties[propertyName] = value;
            return true;
        }

        public bool TryGetValue<T>(string propertyName, out T value)
        {
            return TryGetPropertyValue(propertyName, out value);
        }

        /// <summary>The linked object, or null when there is no link or the object is gone.</summary>
        public BaseClass GetLinkedObject(string propertyName)
        {
            return _links.TryGetValue(propertyName, out Guid uid) ? Environment.GetObject(uid) : null;
        }

        public bool TryGetLinkedObject<T>(string propertyName, out T value) where T : BaseClass
        {
            value = GetLinkedObject(propertyName) as T;
            return value != null;
        }

        public bool TrySetLinkedObject<T>(string propertyName, T value) where T : BaseClass
        {
            if (value == null)
                _links.Remove(propertyName);
            else
                _links[propertyName] = value.UID;
            return true;
        }

        public void SetInternationalDescription(int languageIndex, string description)
        {
            _descriptions[languageIndex] = description;
        }

        public string GetInternationalDescription(int languageIndex)
        {
            return _descriptions.TryGetValue(languageIndex, out string description) ? description : null;
        }

        /// <summary>Stores the object in its environment.</summary>
        public void Save()
        {
            Environment.Store(this);
        }
    }

    /// <summary>A content object; its runtime type is the one the modules name for its meta class.</summary>
    public class ContentClass : BaseClass { }

    /// <summary>
    /// A typed view over content: it keeps the content only when IsValidInstance accepts it.
    /// </summary>
    public abstract class ContentWrapper
    {
        protected ContentWrapper(ContentClass content)
        {
            if (IsValidInstance(content))
                WrappedContent = content;
        }

        public ContentClass WrappedContent { get; private set; }

        public Guid UID
        {
            get { return WrappedContent != null ? WrappedContent.UID : Guid.Empty; }
        }

        protected abstract bool IsValidInstance(ContentClass content);
    }
}

namespace CYVIVEX.Kernel
{
    /// <summary>A class of objects; a meta class derives from its base.</summary>
    public class MetaClass : BaseClass
    {
        public MetaClass(Guid uid, string name, MetaClass baseMetaClass = null)
        {
            UID = uid;
            Name = name;
            BaseMetaClass = baseMetaClass;
        }

        public MetaClass BaseMetaClass { get; private set; }

        /// <summary>True for the meta class itself and every class it derives from.</summary>
        public bool IsDerivateOf(MetaClass metaClass)
        {
            for (MetaClass current = this; current != null; current = current.BaseMetaClass)
            {
                if (current.UID == metaClass.UID)
                    return true;
            }
            return false;
        }

        /// <summary>The stored object of this class with the UID, or a new one (stored by Save).</summary>
        public BaseClass GetOrCreateInstance(Guid uid)
        {
            return Environment.GetObject(uid) ?? Environment.NewObject(this, uid, null);
        }
    }

    public class MetaProperty : BaseClass { }

    /// <summary>A list of values to choose from.</summary>
    public class SelectiveList : BaseClass
    {
        public SelectiveList()
        {
            Entries = new Dictionary<int, string>();
        }

        /// <summary>The entries: value and name.</summary>
        public Dictionary<int, string> Entries { get; private set; }

        public void SetUID(Guid uid)
        {
            UID = uid;
        }
    }

    /// <summary>A selective list whose entries are the members of an enum.</summary>
    public class SystemSelectiveList : SelectiveList
    {
        public SystemSelectiveList(CYVIVEXEnvironment environment, Type enumType)
        {
            Environment = environment;
            Name = enumType.Name;
            foreach (object value in Enum.GetValues(enumType))
                Entries[Convert.ToInt32(value)] = value.ToString();
        }
    }

    public class CYVIVEXClassList<T> : List<T> { }

    /// <summary>UIDs of the platform's own meta classes.</summary>
    public static class SystemObjects
    {
        public static readonly Guid SMC_Module = new Guid("6C4D8E1A-3B52-4F7E-9A0D-2E5B7C91F403");
    }

    /// <summary>The languages of the environment, by index.</summary>
    public class LanguageManager
    {
        readonly List<string> _languages;

        public LanguageManager(IEnumerable<string> languages)
        {
            _languages = languages.ToList();
        }

        public bool TryGetLanguageIndex(string language, out int index)
        {
            index = _languages.IndexOf(language);
            return index >= 0;
        }
    }

    /// <summary>A plug-in module of the platform, which the kernel initializes and terminates.</summary>
    public interface ICyvivexModule : Injection.ICyvivexPlugin
    {
        ISystemDefinitionProvider SystemDefinitionsProvider { get; }
        void Initialize(CYVIVEXEnvironment environment);
        void Terminate();
        bool Initialized();
    }

    /// <summary>A module's system definitions, one set per version.</summary>
    public interface ISystemDefinitionProvider
    {
        Guid ModuleID { get; }
        IEnumerable<SystemDefinitionsBase> DefinitionSets { get; }

        /// <summary>The runtime type name the newest set gives the meta class, or null.</summary>
        string SystemRuntypeName(MetaClass metaClass);
    }

    public abstract class SystemDefinitionProviderBase : ISystemDefinitionProvider
    {
        readonly List<SystemDefinitionsBase> _sets;

        /// <summary>The sets are given oldest first.</summary>
        protected SystemDefinitionProviderBase(params SystemDefinitionsBase[] definitionSets)
        {
            _sets = definitionSets.ToList();
        }

        public abstract Guid ModuleID { get; }

        public IEnumerable<SystemDefinitionsBase> DefinitionSets
        {
            get { return _sets; }
        }

        public string SystemRuntypeName(MetaClass metaClass)
        {
            return _sets.OrderByDescending(s => s.Version).First().SystemRuntypeName(metaClass);
        }
    }

    /// <summary>What one version of a module adds to the environment.</summary>
    public abstract class SystemDefinitionsBase
    {
        public abstract Version Version { get; }
        public abstract CYVIVEXClassList<MetaClass> DefineSystemClassifications(CYVIVEXEnvironment environment);
        public abstract CYVIVEXClassList<MetaClass> DefineSystemMetaClasses(CYVIVEXEnvironment environment);
        public abstract CYVIVEXClassList<MetaProperty> DefineSystemMetaProperties(CYVIVEXEnvironment environment);
        public abstract CYVIVEXClassList<SelectiveList> DefineSystemSelectiveLists(CYVIVEXEnvironment environment);
        public abstract void UpdateSystemContent(CYVIVEXEnvironment environment);

        /// <summary>No runtime type of its own: the content is a plain ContentClass.</summary>
        public virtual string SystemRuntypeName(MetaClass metaClass)
        {
            return null;
        }
    }

    /// <summary>
    /// The platform's environment: languages, meta classes and the objects stored in it.
    /// </summary>
    public class CYVIVEXEnvironment
    {
        readonly Dictionary<Guid, BaseClass> _objects = new Dictionary<Guid, BaseClass>();
        readonly List<ISystemDefinitionProvider> _providers = new List<ISystemDefinitionProvider>();

        public CYVIVEXEnvironment(params string[] languages)
        {
            LanguageManager = new LanguageManager(languages);
            AddMetaClass(new MetaClass(SystemObjects.SMC_Module, "SMC_Module"));
        }

        public LanguageManager LanguageManager { get; private set; }

        public void AddMetaClass(MetaClass metaClass)
        {
            metaClass.Environment = this;
            Store(metaClass);
        }

        public MetaClass GetSystemMetaClass(Guid uid)
        {
            return GetObject(uid) as MetaClass;
        }

        public BaseClass GetObject(Guid uid)
        {
            return _objects.TryGetValue(uid, out BaseClass stored) ? stored : null;
        }

        /// <summary>The stored objects whose meta class derives from the given one.</summary>
        public IEnumerable<BaseClass> GetObjects(MetaClass metaClass)
        {
            return _objects.Values.Where(o => o.MetaClass != null && o.MetaClass.IsDerivateOf(metaClass)).ToList();
        }

        internal void Store(BaseClass item)
        {
            _objects[item.UID] = item;
        }

        /// <summary>
        /// A new stored content object, created as the runtime type that the applied system
        /// definitions name for its meta class.
        /// </summary>
        public ContentClass CreateContent(MetaClass metaClass, string name)
        {
            var content = (ContentClass)NewObject(metaClass, Guid.NewGuid(), name);
            content.Save();
            return content;
        }

        internal BaseClass NewObject(MetaClass metaClass, Guid uid, string name)
        {
            string typeName = _providers.Select(p => p.SystemRuntypeName(metaClass)).FirstOrDefault(n => n != null);
            Type type = typeName == null ? typeof(ContentClass)
                : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).First(t => t != null);
            var item = (BaseClass)Activator.CreateInstance(type);
            item.UID = uid;
            item.Name = name;
            item.MetaClass = metaClass;
            item.Environment = this;
            return item;
        }

        /// <summary>
        /// Applies a module's definition sets in version order: classifications, meta classes,
        /// meta properties, selective lists, then the set's update of system content.
        /// </summary>
        public void ApplySystemDefinitions(ISystemDefinitionProvider provider)
        {
            _providers.Add(provider);
            foreach (SystemDefinitionsBase set in provider.DefinitionSets.OrderBy(s => s.Version))
            {
                foreach (MetaClass metaClass in set.DefineSystemClassifications(this).Concat(set.DefineSystemMetaClasses(this)))
                    AddMetaClass(metaClass);
                foreach (BaseClass item in set.DefineSystemMetaProperties(this).Cast<BaseClass>().Concat(set.DefineSystemSelectiveLists(this)))
                {
                    item.Environment = this;
                    Store(item);
                }
                set.UpdateSystemContent(this);
            }
        }
    }
}

namespace CYVIVEX.Data
{
    /// <summary>Looks up the environment's meta classes.</summary>
    public class CYVIVEXDataFactory
    {
        readonly CYVIVEXEnvironment _environment;

        internal CYVIVEXDataFactory(CYVIVEXEnvironment environment)
        {
            _environment = environment;
        }

        /// <summary>The meta class with the UID, or null.</summary>
        public MetaClass MetaClass(Guid uid)
        {
            return _environment.GetObject(uid) as MetaClass;
        }
    }

    public static class CYVIVEXDataFactoryExtensions
    {
        public static CYVIVEXDataFactory CYVIVEXDataFactory(this CYVIVEXEnvironment environment)
        {
            return new CYVIVEXDataFactory(environment);
        }
    }
}
