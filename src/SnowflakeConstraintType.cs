namespace SnowflakeWrapper
{
    /// <summary>
    /// Numeric values are explicit; keep them stable if they are stored or compared as numbers.
    /// </summary>
    public enum SnowflakeConstraintType
    {
        PrimaryKey = 0,
        Unique = 1,
        ForeignKey = 2,
 
    }
}
