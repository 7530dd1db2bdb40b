namespace CYVITIX.CommonServices
{
  using System;
  using System.Linq;
  using System.Runtime.Serialization;
  using System.Xml;

  /// <summary>
  /// Lets the project's concrete data types travel where a contract declares an interface:
  /// such a type is written under its full name, in the namespace of its assembly's name. One is read back only from an
  /// assembly already loaded, and only where the contract declares a type that it is.
  /// </summary>
  public class TunnelServicesTypeResolver : DataContractResolver
  {
    private const string ProjectPrefix = "CYVITIX.";

    public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
    {
      // Known types keep their usual contract names; only a type the serializer cannot name itself
      // reaches the lines below.
      if (knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace)) return true;

      // A type outside the project stays unresolved and fails as unknown.
      if (!type.FullName.StartsWith(ProjectPrefix, StringComparison.Ordinal)) return false;

      XmlDictionary dictionary = new XmlDictionary();
      typeName = dictionary.Add(type.FullName);
      // The assembly's simple name carries no version, so the reader only needs an assembly of
      // that name loaded.
      typeNamespace = dictionary.Add(type.Assembly.GetName().Name);
      return true;
    }

    public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
    {
      Type type = knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
      if (type != null || !typeName.StartsWith(ProjectPrefix, StringComparison.Ordinal)) return type;

      // Only loaded assemblies are searched, so a name in a message never causes an assembly to
      // load.
      type = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.GetName().Name == typeNamespace)
                      .SelectMany(assembly => assembly.GetExportedTypes()).FirstOrDefault(exported => exported.FullName == typeName);
      // A matching type that is not the declared type gives null, and reading then fails.
      return type != null && declaredType.IsAssignableFrom(type) ? type : null;
    }
  }
}
