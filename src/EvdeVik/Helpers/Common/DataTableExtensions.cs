using System.Data;
using System.Globalization;

namespace EvdeVik.Helpers.Common
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// Builds one T per row: each column fills the property of the same name, converted to the
        /// property's type. A DBNull leaves the property at its default, and columns that T lacks
        /// are skipped.
        /// </summary>
        public static List<T> ConvertDataTableToList<T>(this DataTable table) where T : new()
        {
            var list = new List<T>();
            var props = typeof(T).GetProperties().Where(p => table.Columns.Contains(p.Name)).ToList();
            foreach (DataRow row in table.Rows)
            {
                var item = new T();
                foreach (var prop in props)
                {
                    var value = row[prop.Name];
                    if (value == DBNull.Value)
                        continue;
                    var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    prop.SetValue(item, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
                list.Add(item);
            }
            return list;
        }
    }
}
