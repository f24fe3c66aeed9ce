// Replacement for the maker's Prisavia.Utilities, Prisavia.Erp.Utilities and Prisavia.Erp.Utilities.Domain:
// the entity base with change tracking, the staff entity, the cache manager and small helpers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Prisavia.Erp.Utilities.Domain;

namespace Prisavia.Utilities
{
    /// <summary>Entity base: setters report their changes, which the ORM writes.</summary>
    [Serializable]
    public class HisEntityBase
    {
        private string _id;
        private string _hosCode;
        internal readonly Dictionary<string, object> Changes = new Dictionary<string, object>();

        public string Id
        {
            get { return _id; }
            set { if (_id != value) { _id = value; SendPropertyChanged("Id", typeof(string), value); } }
        }

        public string HosCode
        {
            get { return _hosCode; }
            set { if (_hosCode != value) { _hosCode = value; SendPropertyChanged("HosCode", typeof(string), value); } }
        }

        public HitTestClip HitTestClip { get; } = new HitTestClip();

        public Prisavia.Ormapping.ProcessMode ProcessMode
        {
            get { return HitTestClip.ProcessMode; }
            set { HitTestClip.ProcessMode = value; }
        }

        /// <summary>Set when the id was taken from the generator for a new row.</summary>
        public bool IsOpenIdHolder { get; set; }

        protected void SendPropertyChanged(string propertyName, Type propertyType, object value)
        {
            Changes[propertyName] = value;
        }
    }

    [Serializable]
    public class ErpEntityBase : HisEntityBase
    {
    }

    [Serializable]
    public class StaffEntity : ErpEntityBase
    {
        public string Name { get; set; }
        public int State { get; set; }
        public string EmpPositId { get; set; }
    }

    public class CustomException : Exception
    {
        public CustomException(string message) : base(message) { }
    }

    /// <summary>Named caches whose removal calls back their owners.</summary>
    public static class CacheManager
    {
        private static readonly Dictionary<string, KeyValuePair<object, Action>> _caches = new Dictionary<string, KeyValuePair<object, Action>>();

        public static void AddCache(string key, object value, Action onRemoved)
        {
            lock (_caches) _caches[key] = new KeyValuePair<object, Action>(value, onRemoved);
        }

        public static void RemoveCache(string key)
        {
            KeyValuePair<object, Action> entry;
            lock (_caches)
            {
                if (!_caches.TryGetValue(key, out entry)) return;
                _caches.Remove(key);
            }
            if (entry.Value != null) entry.Value();
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>Fills the members of inst named in data: settable properties are set, an anonymous
        /// object is built again through its constructor.</summary>
        public static T FillAnonymousTypeData<T>(this T inst, Dictionary<string, object> data) where T : class
        {
            PropertyInfo[] props = inst.GetType().GetProperties();
            if (props.All(p => p.CanWrite))
            {
                foreach (PropertyInfo p in props.Where(p => data.ContainsKey(p.Name)))
                    p.SetValue(inst, data[p.Name]);
                return inst;
            }
            ConstructorInfo ctor = inst.GetType().GetConstructors().First();
            object[] args = ctor.GetParameters()
                .Select(a => data.ContainsKey(a.Name) ? data[a.Name] : props.First(p => p.Name == a.Name).GetValue(inst))
                .ToArray();
            return (T)ctor.Invoke(args);
        }
    }
}

namespace Prisavia.Erp.Utilities
{
    public static class DataRowExtensions
    {
        /// <summary>The column's value, or the type's default for DBNull.</summary>
        public static T GetValue<T>(this DataRow row, string column)
        {
            object value = row[column];
            if (value == null || value is DBNull) return default(T);
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

namespace Prisavia.Erp.Utilities.Domain
{
    /// <summary>What the ORM is to do with an entity.</summary>
    [Serializable]
    public class HitTestClip
    {
        public Prisavia.Ormapping.ProcessMode ProcessMode { get; set; }
    }
}
