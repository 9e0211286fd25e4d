// A small stand-in for the Omu.ValueInjecter package, written from this project's callers;
// only the members they call: object.InjectFrom(source).
using System.Reflection;

namespace Omu.ValueInjecter
{
    public static class InjectExtensions
    {
        // Copies each readable public property of source to the writable public property of
        // target that has the same name and the same type; other properties are left as they
        // are. A null source copies nothing. Returns target.
        public static object InjectFrom(this object target, object source)
        {
            if (source == null)
            {
                return target;
            }
            var sourceProperties = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var targetProperty in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (targetProperty.GetSetMethod() == null || targetProperty.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                foreach (var sourceProperty in sourceProperties)
                {
                    if (sourceProperty.Name == targetProperty.Name
                        && sourceProperty.PropertyType == targetProperty.PropertyType
                        && sourceProperty.GetGetMethod() != null
                        && sourceProperty.GetIndexParameters().Length == 0)
                    {
                        targetProperty.SetValue(target, sourceProperty.GetValue(source));
                        break;
                    }
                }
            }
            return target;
        }
    }
}
