// Stand-in for DotNetNuke's CBO and Null helpers: objects filled from a data reader by column name.
using System;
using System.Collections;
using System.Data;
using System.Reflection;

namespace DotNetNuke.Common.Utilities
{
    public class CBO
    {
        /// <summary>
        /// Fills one object. With manageDataReader the reader is read once and closed; without it
        /// the current row is used and the reader is left to the caller.
        /// </summary>
        public static T FillObject<T>(IDataReader dr, bool manageDataReader) where T : new()
        {
            T obj = default(T);
            if (!manageDataReader || dr.Read())
                obj = (T)FillRow(dr, typeof(T));
            if (manageDataReader)
                dr.Close();
            return obj;
        }

        public static ArrayList FillCollection(IDataReader dr, Type objType)
        {
            ArrayList list = new ArrayList();
            while (dr.Read())
                list.Add(FillRow(dr, objType));
            dr.Close();
            return list;
        }

        private static object FillRow(IDataReader dr, Type objType)
        {
            object obj = Activator.CreateInstance(objType);
            for (int i = 0; i < dr.FieldCount; i++)
            {
                PropertyInfo prop = objType.GetProperty(dr.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                object value = dr.GetValue(i);
                if (prop == null || !prop.CanWrite || value == DBNull.Value)
                    continue;
                Type target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                prop.SetValue(obj, target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target), null);
            }
            return obj;
        }
    }

    public class Null
    {
        public static bool IsNull(object objField)
        {
            if (objField == null || objField == DBNull.Value)
                return true;
            return objField is DateTime && (DateTime)objField == DateTime.MinValue;
        }
    }
}
