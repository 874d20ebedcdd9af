// Stand-in for FastReport (not served): report parameters (name, type, value, expression, description).
namespace FastReport.Data
{
    public class Parameter : Base
    {
        public Parameter() { }

        public Parameter(string name) => Name = name;

        public Type DataType { get; set; } = typeof(string);
        public object? Value { get; set; }
        public string Expression { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public class ParameterCollection : List<Parameter>
    {
        public Parameter? FindByName(string nombre) => this.FirstOrDefault(p => p.Name == nombre);
    }
}
