// Stand-in for the FreeSql package (not served here): the mapping attributes that the entity classes set.
namespace FreeSql.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public string? Name { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsNullable { get; set; }
        public bool IsIgnore { get; set; }
        public bool CanUpdate { get; set; } = true;
        public int StringLength { get; set; }
        public string? DbType { get; set; }
        public Type? MapType { get; set; }
        public DateTimeKind ServerTime { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IndexAttribute : Attribute
    {
        public IndexAttribute(string name, string fields, bool isUnique = false)
        {
            Name = name;
            Fields = fields;
            IsUnique = isUnique;
        }

        public string Name { get; }
        public string Fields { get; }
        public bool IsUnique { get; }
    }
}
