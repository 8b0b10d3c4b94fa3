/*
 * Attribute that tags a property with a description and a Type; each property can carry at most
 * one, and subclasses don't inherit it.
 */
namespace WelraDex
{
    [System.AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class StorageAttribute : System.Attribute
    {
        public string Description { get; }
        public Type Type { get; }

        public StorageAttribute(string description, Type type)
        {
            Description = description;
            Type = type;
        }
    }
}
