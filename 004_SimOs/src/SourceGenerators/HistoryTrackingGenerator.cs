namespace SimOs.SourceGenerators
{
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Text;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using Microsoft.CodeAnalysis.Text;

    /// <summary>
    /// Source generator that creates <c>On{Property}Changing</c> partial hook
    /// implementations for [ObservableProperty] properties (CommunityToolkit.Mvvm)
    /// in classes that inherit from TrackableObject. The generated hook forwards
    /// the strongly-typed change to <c>RaisePropertyChangeForHistory</c>, so new
    /// properties are recorded without anyone editing a dispatch list.
    ///
    /// Skips (with a comment in the generated file):
    /// - properties marked [ExcludeFromHistory]
    /// - properties with a hand-written On{Property}Changing in source
    ///
    /// Reports a diagnostic when a hand-written hook is detected so people
    /// know the generator is bowing out.
    /// </summary>
    [Generator(LanguageNames.CSharp)]
    public sealed class HistoryTrackingGenerator : IIncrementalGenerator
    {
        private static readonly DiagnosticDescriptor HandWrittenHookDiagnostic = new(
            id:        "SIMOS100",
            title:     "Hand-written On{Property}Changing hook detected",
            messageFormat: "Skipping history hook generation for '{0}' in '{1}'. A hand-written On{0}Changing method already exists",
            category:  "SimOS.SourceGenerators",
            DiagnosticSeverity.Info,
            isEnabledByDefault: true);

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            IncrementalValuesProvider<ClassInfo?> candidates = context.SyntaxProvider
                .CreateSyntaxProvider(
                    predicate: static (node, _) => IsPartialClassCandidate(node),
                    transform: static (ctx, _) => ExtractClassInfo(ctx))
                .Where(static info => info != null);

            context.RegisterSourceOutput(candidates, static (spc, classInfo) => GenerateSource(spc, classInfo!));
        }

        private static bool IsPartialClassCandidate(SyntaxNode node) =>
            node is ClassDeclarationSyntax cds
            && cds.Modifiers.Any(SyntaxKind.PartialKeyword);

        private static ClassInfo? ExtractClassInfo(GeneratorSyntaxContext syntaxContext)
        {
            var classDeclaration = (ClassDeclarationSyntax)syntaxContext.Node;
            var semanticModel    = syntaxContext.SemanticModel;

            if (semanticModel.GetDeclaredSymbol(classDeclaration) is not { } classSymbol) return null;
            if (!InheritsFromTrackableObject(classSymbol))                                return null;

            // Pre-scan for hand-written hooks so the property walk can skip those
            // and emit a diagnostic.
            var handWrittenHooks = new HashSet<string>();
            foreach (MemberDeclarationSyntax member in classSymbol.DeclaringSyntaxReferences
                         .Select(static r => r.GetSyntax())
                         .OfType<ClassDeclarationSyntax>()
                         .SelectMany(static c => c.Members))
            {
                if (member is not MethodDeclarationSyntax method) continue;

                string name = method.Identifier.Text;
                if (!name.StartsWith("On"))         continue;
                if (!name.EndsWith("Changing"))     continue;
                if (method.Body == null && method.ExpressionBody == null) continue; // partial declaration; source-gen side has body

                handWrittenHooks.Add(name);
            }

            var properties        = new List<PropertyInfo>();
            var skippedHandWritten = new List<(string Name, Location Location)>();

            foreach (MemberDeclarationSyntax member in classDeclaration.Members)
            {
                if (member is not PropertyDeclarationSyntax prop) continue;
                if (semanticModel.GetDeclaredSymbol(prop) is not { } propSymbol) continue;

                if (!propSymbol.GetAttributes().Any(static a => a.AttributeClass?.Name is "ObservablePropertyAttribute" or "ObservableProperty")) continue;

                if (propSymbol.GetAttributes().Any(static a => a.AttributeClass?.Name is "ExcludeFromHistoryAttribute" or "ExcludeFromHistory"))
                {
                    properties.Add(new PropertyInfo(propSymbol.Name, null, SkipReason.ExcludeFromHistory));
                    continue;
                }

                string hookName = "On" + propSymbol.Name + "Changing";
                if (handWrittenHooks.Contains(hookName))
                {
                    skippedHandWritten.Add((propSymbol.Name, prop.GetLocation()));
                    properties.Add(new PropertyInfo(propSymbol.Name, null, SkipReason.HandWritten));
                    continue;
                }

                ITypeSymbol propType = propSymbol.Type;
                string paramType = propType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

                // Nullable reference types: the underlying type's NullableAnnotation flags
                // it; for value types, ToDisplayString already handles the "?" for Nullable<T>.
                if (!propType.IsValueType && propType.NullableAnnotation == NullableAnnotation.Annotated && !paramType.EndsWith("?"))
                {
                    paramType += "?";
                }

                properties.Add(new PropertyInfo(propSymbol.Name, paramType, SkipReason.None));
            }

            // Nothing to generate or report when no property needs a hook and none
            // was skipped because of a hand-written hook.
            if (!properties.Any(static p => p.Skip == SkipReason.None) &&
                skippedHandWritten.Count == 0)
            {
                return null;
            }

            string? namespaceName = classSymbol.ContainingNamespace.IsGlobalNamespace
                ? null
                : classSymbol.ContainingNamespace.ToDisplayString();

            var typeDeclarations = new List<string>();
            for (INamedTypeSymbol? type = classSymbol; type != null; type = type.ContainingType)
            {
                typeDeclarations.Insert(0, TypeDeclarationHeader(type));
            }

            string fullName  = classSymbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            int    partIndex = classSymbol.DeclaringSyntaxReferences.ToList().FindIndex(
                r => r.SyntaxTree == classDeclaration.SyntaxTree && r.Span == classDeclaration.Span);

            return new ClassInfo(
                classSymbol.Name,
                namespaceName,
                properties.ToImmutableArray(),
                skippedHandWritten.ToImmutableArray())
            {
                HintName = new string(fullName.Select(static c => char.IsLetterOrDigit(c) || c == '.' ? c : '_').ToArray())
                           + "." + partIndex + ".HistoryTracking.g.cs",
                TypeDeclarations = typeDeclarations.ToImmutableArray(),
            };
        }

        private static string TypeDeclarationHeader(INamedTypeSymbol type)
        {
            string keyword = type.IsRecord
                ? (type.IsValueType ? "record struct" : "record")
                : type.TypeKind == TypeKind.Struct ? "struct"
                : type.TypeKind == TypeKind.Interface ? "interface"
                : "class";
            return "partial " + keyword + " " + type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
        }

        private static bool InheritsFromTrackableObject(INamedTypeSymbol classSymbol)
        {
            for (INamedTypeSymbol? base_ = classSymbol.BaseType; base_ != null; base_ = base_.BaseType)
            {
                if (base_.Name == "TrackableObject") return true;
            }
            return false;
        }

        private static void GenerateSource(SourceProductionContext context, ClassInfo classInfo)
        {
            foreach ((string name, Location? location) in classInfo.SkippedHandWritten)
            {
                context.ReportDiagnostic(Diagnostic.Create(HandWrittenHookDiagnostic, location, name, classInfo.ClassName));
            }

            var keepable    = classInfo.Properties.Where(static p => p.Skip == SkipReason.None).ToList();
            var skipped     = classInfo.Properties.Where(static p => p.Skip != SkipReason.None).ToList();

            if (keepable.Count == 0 && skipped.Count == 0)
            {
                return;
            }

            if (keepable.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder()
                .AppendLine("// <auto-generated/>")
                .AppendLine("#nullable enable")
                .AppendLine();

            if (classInfo.NamespaceName is { } ns)
            {
                sb.Append("namespace ").Append(ns).AppendLine(";").AppendLine();
            }

            foreach (string declaration in classInfo.TypeDeclarations)
            {
                sb.AppendLine(declaration).AppendLine("{");
            }

            bool first = true;
            foreach (var prop in classInfo.Properties)
            {
                if (prop.Skip == SkipReason.ExcludeFromHistory)
                {
                    if (!first) sb.AppendLine();
                    sb.Append("    // ").Append(prop.Name).AppendLine(" — skipped (ExcludeFromHistory)");
                    first = false;
                    continue;
                }
                if (prop.Skip == SkipReason.HandWritten)
                {
                    if (!first) sb.AppendLine();
                    sb.Append("    // ").Append(prop.Name).AppendLine(" — skipped (hand-written hook exists)");
                    first = false;
                    continue;
                }

                if (!first) sb.AppendLine();
                sb.Append("    partial void On").Append(prop.Name).Append("Changing(").Append(prop.NewParamType).AppendLine(" value)")
                  .AppendLine("    {")
                  .Append("        RaisePropertyChangeForHistory(\"").Append(prop.Name).Append("\", ").Append(prop.Name).AppendLine(", value);")
                  .AppendLine("    }");
                first = false;
            }

            for (int i = 0; i < classInfo.TypeDeclarations.Length; i++)
            {
                sb.AppendLine("}");
            }

            context.AddSource(classInfo.HintName,
                SourceText.From(sb.ToString(), Encoding.UTF8));
        }

        private sealed class PropertyInfo
        {
            public PropertyInfo(string name, string? newParamType, SkipReason skip)
            {
                Name         = name;
                NewParamType = newParamType;
                Skip         = skip;
            }

            public string      Name         { get; }
            public string?     NewParamType { get; }
            public SkipReason Skip         { get; }
        }

        private sealed class ClassInfo
        {
            public ClassInfo(
                string className,
                string? namespaceName,
                ImmutableArray<PropertyInfo> properties,
                ImmutableArray<(string Name, Location Location)> skippedHandWritten)
            {
                ClassName        = className;
                NamespaceName    = namespaceName;
                Properties       = properties;
                SkippedHandWritten = skippedHandWritten;
            }

            public string                                         ClassName         { get; }
            public string?                                        NamespaceName     { get; }
            public ImmutableArray<PropertyInfo>                   Properties        { get; }
            public ImmutableArray<(string Name, Location Location)>  SkippedHandWritten { get; }
            public string                                         HintName          { get; set; } = "";
            public ImmutableArray<string>                         TypeDeclarations  { get; set; }
        }

        private enum SkipReason
        {
            None,
            ExcludeFromHistory,
            HandWritten
        }
    }
}
