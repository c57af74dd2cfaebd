using System;
using System.Collections.Generic;
using System.Text;
using Google.Protobuf.Compiler;
using Google.Protobuf.Reflection;

namespace LorraLia.CLink.Rpc.Generators.Common;

/// <summary>
/// Every message and enum of every file in the request, nested ones included, keyed by the fully
/// qualified name with its leading dot, the form protoc uses in type names (".pkg.Outer.Inner").
/// </summary>
public sealed class GeneratorModel
{
    private GeneratorModel(Dictionary<string, MessageModel> messages, Dictionary<string, EnumModel> enums)
    {
        Messages = messages;
        Enums = enums;
    }

    public IReadOnlyDictionary<string, MessageModel> Messages { get; }
    public IReadOnlyDictionary<string, EnumModel> Enums { get; }

    public static GeneratorModel Create(CodeGeneratorRequest request)
    {
        var messages = new Dictionary<string, MessageModel>(StringComparer.Ordinal);
        var enums = new Dictionary<string, EnumModel>(StringComparer.Ordinal);
        foreach (var file in request.ProtoFile)
        {
            var protoPrefix = string.IsNullOrEmpty(file.Package) ? "." : "." + file.Package + ".";
            var csharpNamespace = GetCSharpNamespace(file);
            var csharpPrefix = string.IsNullOrEmpty(csharpNamespace) ? "global::" : "global::" + csharpNamespace + ".";

            foreach (var enumType in file.EnumType)
                AddEnum(enums, enumType, protoPrefix, csharpPrefix);
            foreach (var message in file.MessageType)
                AddMessage(messages, enums, message, protoPrefix, csharpPrefix);
        }

        return new GeneratorModel(messages, enums);
    }

    /// <summary>
    /// Nested types live in a "Types" class inside their parent, so a nested type and a field of
    /// that type may share a name, as in protoc's C# output.
    /// </summary>
    private static void AddMessage(Dictionary<string, MessageModel> messages, Dictionary<string, EnumModel> enums,
        DescriptorProto message, string protoPrefix, string csharpPrefix)
    {
        var model = new MessageModel(protoPrefix + message.Name, csharpPrefix + message.Name, message);
        messages[model.FullName] = model;

        var nestedProtoPrefix = model.FullName + ".";
        var nestedCSharpPrefix = model.CSharpTypeName + ".Types.";
        foreach (var enumType in message.EnumType)
            AddEnum(enums, enumType, nestedProtoPrefix, nestedCSharpPrefix);
        foreach (var nested in message.NestedType)
            AddMessage(messages, enums, nested, nestedProtoPrefix, nestedCSharpPrefix);
    }

    private static void AddEnum(Dictionary<string, EnumModel> enums,
        EnumDescriptorProto enumType, string protoPrefix, string csharpPrefix)
    {
        var model = new EnumModel(protoPrefix + enumType.Name, csharpPrefix + enumType.Name);
        enums[model.FullName] = model;
    }

    /// <summary>
    /// Option csharp_namespace wins; otherwise each dotted part of the package is PascalCased, as
    /// protoc's C# generator does ("my_pkg.v1" gives "MyPkg.V1").
    /// </summary>
    public static string GetCSharpNamespace(FileDescriptorProto file)
    {
        if (file.Options?.HasCsharpNamespace == true)
            return file.Options.CsharpNamespace;
        if (string.IsNullOrEmpty(file.Package))
            return string.Empty;

        var parts = file.Package.Split('.');
        for (var i = 0; i < parts.Length; i++)
            parts[i] = ToPascalCase(parts[i]);
        return string.Join(".", parts);
    }

    /// <summary>
    /// Drops underscores and upper-cases the first letter and every letter after an underscore or a
    /// digit: "user_name" gives "UserName", "v2_api" gives "V2Api".
    /// </summary>
    public static string ToPascalCase(string name)
    {
        var builder = new StringBuilder(name.Length);
        var upper = true;
        foreach (var c in name)
        {
            if (c == '_')
            {
                upper = true;
                continue;
            }

            builder.Append(upper ? char.ToUpperInvariant(c) : c);
            upper = char.IsDigit(c);
        }

        return builder.ToString();
    }
}

public sealed class MessageModel
{
    public MessageModel(string fullName, string csharpTypeName, DescriptorProto descriptor)
    {
        FullName = fullName;
        CSharpTypeName = csharpTypeName;
        Descriptor = descriptor;
    }

    /// <summary>With the leading dot, for example ".pkg.Outer.Inner".</summary>
    public string FullName { get; }
    /// <summary>Fully qualified with global::, for example "global::Pkg.Outer.Types.Inner".</summary>
    public string CSharpTypeName { get; }
    public DescriptorProto Descriptor { get; }
    public bool IsMapEntry => Descriptor.Options?.MapEntry == true;
}

public sealed class EnumModel
{
    public EnumModel(string fullName, string csharpTypeName)
    {
        FullName = fullName;
        CSharpTypeName = csharpTypeName;
    }

    public string FullName { get; }
    public string CSharpTypeName { get; }
}
