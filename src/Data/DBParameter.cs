namespace ALVOVIA.Data
{
    /// <summary>
    /// A named value for a query or command.
    /// </summary>
    public class DBParameter
    {
        public DBParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }
}
