/*
 * Acts as the core of a protoc C# plugin. Generate first validates every requested proto file
 * against the supported subset, then emits one C# file per requested proto. Validate walks each
 * file, recurses through nested messages and checks each service method, adding every problem to
 * one shared error list. Enum and message type lookups go through a GeneratorModel built from the
 * request, which also feeds each CSharpFileEmitter along with the canonical IR.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf.Compiler;
using Google.Protobuf.Reflection;
using LorraLia.CLink.Rpc.Generators.Common;

namespace LorraLia.CLink.Rpc.Generators.CSharp;

internal sealed class CLinkCSharpGenerator
{
    public CodeGeneratorResponse Generate(CodeGeneratorRequest request)
    {
        // Both models are built once from the entire request and shared by every emitter below.
        var model = GeneratorModel.Create(request);
        var canonicalIr = CanonicalCodegenIr.Create(request);
        var errors = new List<string>();
        Validate(model, request, errors);

        var response = new CodeGeneratorResponse();
        // Errors are joined by newlines into the response's Error field and no file is emitted, so
        // one bad file stops output for all of them.
        if (errors.Count > 0)
        {
            response.Error = string.Join(Environment.NewLine, errors);
            return response;
        }

        foreach (var file in request.ProtoFile)
        {
            // ProtoFile also carries dependency descriptors, and only files listed in
            // FileToGenerate get output.
            if (!request.FileToGenerate.Contains(file.Name))
                continue;

            response.File.Add(new CodeGeneratorResponse.Types.File
            {
                Name = CreateOutputFileName(file.Name),
                Content = new CSharpFileEmitter(model, canonicalIr, file).Emit(),
            });
        }

        return response;
    }

    private static void Validate(GeneratorModel model, CodeGeneratorRequest request, List<string> errors)
    {
        foreach (var file in request.ProtoFile)
        {
            if (!request.FileToGenerate.Contains(file.Name))
                continue;

            // The comparison is ordinal against "proto3", and protoc leaves Syntax empty for
            // proto2 files, so those are rejected as well.
            if (!string.Equals(file.Syntax, "proto3", StringComparison.Ordinal))
                errors.Add($"{file.Name}: only proto3 files are supported by protoc-gen-clink-csharp phase 1.");

            foreach (var message in file.MessageType)
                ValidateMessage(model, file, message, GetProtoFullName(file.Package, message.Name), errors);

            foreach (var service in file.Service)
                ValidateService(model, file, service, errors);
        }
    }

    private static void ValidateMessage(GeneratorModel model, FileDescriptorProto file, DescriptorProto message,
        string protoFullName, List<string> errors)
    {
        // protoc synthesizes a nested entry message for each map field. That message is skipped
        // here, and the map field itself is rejected by IsSupportedFieldType.
        if (message.Options?.MapEntry == true)
            return;

        if (message.OneofDecl.Count > 0)
            errors.Add($"{file.Name}: message {protoFullName} uses oneof; phase 1 does not support oneof fields.");

        foreach (var field in message.Field)
        {
            var fieldName = $"{protoFullName}.{field.Name}";
            if (field.Label == FieldDescriptorProto.Types.Label.Required)
                errors.Add($"{file.Name}: field {fieldName} is required; phase 1 supports proto3 singular fields only.");
            // A proto3 optional field also sits in a synthetic oneof, so it triggers this error
            // plus both oneof errors.
            if (field.Proto3Optional)
                errors.Add($"{file.Name}: field {fieldName} uses proto3 optional presence; phase 1 does not support field presence.");
            if (field.HasOneofIndex)
                errors.Add($"{file.Name}: field {fieldName} belongs to a oneof; phase 1 does not support oneof fields.");
            if (!IsSupportedFieldType(model, field))
                errors.Add($"{file.Name}: field {fieldName} has unsupported type {field.Type}.");
        }

        // Nested names extend the parent's full name. For example, package shop, message Order and
        // nested Item give shop.Order.Item.
        foreach (var nestedType in message.NestedType)
            ValidateMessage(model, file, nestedType, $"{protoFullName}.{nestedType.Name}", errors);
    }

    /// <summary>
    /// Scalar types pass outright. Enum and message fields pass only when their TypeName is a key
    /// in the model, and message types must not be map entries, which rules out map fields. Groups
    /// and any other type fall to default.
    /// </summary>
    private static bool IsSupportedFieldType(GeneratorModel model, FieldDescriptorProto field)
    {
        switch (field.Type)
        {
            case FieldDescriptorProto.Types.Type.Double:
            case FieldDescriptorProto.Types.Type.Float:
            case FieldDescriptorProto.Types.Type.Int64:
            case FieldDescriptorProto.Types.Type.Uint64:
            case FieldDescriptorProto.Types.Type.Int32:
            case FieldDescriptorProto.Types.Type.Fixed64:
            case FieldDescriptorProto.Types.Type.Fixed32:
            case FieldDescriptorProto.Types.Type.Bool:
            case FieldDescriptorProto.Types.Type.String:
            case FieldDescriptorProto.Types.Type.Bytes:
            case FieldDescriptorProto.Types.Type.Uint32:
            case FieldDescriptorProto.Types.Type.Sfixed32:
            case FieldDescriptorProto.Types.Type.Sfixed64:
            case FieldDescriptorProto.Types.Type.Sint32:
            case FieldDescriptorProto.Types.Type.Sint64:
                return true;
            case FieldDescriptorProto.Types.Type.Enum:
                return model.Enums.ContainsKey(field.TypeName);
            case FieldDescriptorProto.Types.Type.Message:
                return model.Messages.TryGetValue(field.TypeName, out var nested) && !nested.IsMapEntry;
            default:
                return false;
        }
    }

    private static void ValidateService(GeneratorModel model, FileDescriptorProto file, ServiceDescriptorProto service, List<string> errors)
    {
        for (var methodIndex = 0; methodIndex < service.Method.Count; methodIndex++)
        {
            var method = service.Method[methodIndex];
            // Only request and response types are checked, and each must be a message key in the
            // model.
            var protoFullName = $"{GetProtoFullName(file.Package, service.Name)}.{method.Name}";

            if (!model.Messages.ContainsKey(method.InputType))
                errors.Add($"{file.Name}: method {protoFullName} request type {method.InputType} is not a supported message.");
            if (!model.Messages.ContainsKey(method.OutputType))
                errors.Add($"{file.Name}: method {protoFullName} response type {method.OutputType} is not a supported message.");
        }
    }

    /// <summary>
    /// An empty or whitespace package yields the bare name. For example, ("", "Ping") gives Ping
    /// and ("demo", "Ping") gives demo.Ping.
    /// </summary>
    internal static string GetProtoFullName(string package, string name)
        => string.IsNullOrWhiteSpace(package) ? name : package + "." + name;

    private static string CreateOutputFileName(string protoFileName)
    {
        // Backslashes are normalized first, then a generated folder is inserted beside the proto.
        // For example, protos\chat.proto becomes protos/generated/chat.clink.cs and chat.proto
        // becomes generated/chat.clink.cs.
        var normalized = protoFileName.Replace('\\', '/');
        var lastSlash = normalized.LastIndexOf('/');
        var directory = lastSlash >= 0 ? normalized.Substring(0, lastSlash) : string.Empty;
        var fileName = lastSlash >= 0 ? normalized.Substring(lastSlash + 1) : normalized;
        // The .proto suffix is matched case-insensitively, and any other extension stays in the
        // base name.
        var baseName = fileName.EndsWith(".proto", StringComparison.OrdinalIgnoreCase)
            ? fileName.Substring(0, fileName.Length - ".proto".Length)
            : fileName;

        return string.IsNullOrEmpty(directory)
            ? "generated/" + baseName + ".clink.cs"
            : directory + "/generated/" + baseName + ".clink.cs";
    }
}
