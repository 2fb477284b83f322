/*
 * Runs C# script submissions in sequence on one shared Roslyn script state and records top-level
 * variables marked [Persist] in the saved state's variable list. ExecuteAsync holds a one-slot
 * semaphore while it registers compilation dependencies, re-declares saved variables missing from
 * the live state, compiles the code as a continuation, checks it for persisted declarations, runs
 * it and binds those fields to the new submission. GetValueAsync holds the same semaphore and
 * restores variables only when the requested one is unbound. Restoration declares each variable
 * with its type's default and passes the resulting script variable to Restore.
 */
using System.Collections.Immutable;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Scripting;

/// <summary>
/// The saved state is the variable list shared with the session; compilations, when given, supplies
/// extra references and assembly dependencies.
/// </summary>
sealed class CSharpScriptRuntime(CSharpScriptState saved, CSharpCompilationSession? compilations = null)
{
	public const string SessionItemKey = "OpenTap.Ai.CSharpScriptState";
	public const string RuntimeItemKey = "OpenTap.Ai.CSharpScriptRuntime";
	/// <summary>
	/// Namespaces imported into every submission; references are added separately by Options on
	/// each call.
	/// </summary>
	static readonly ScriptOptions BaseOptions = ScriptOptions.Default.WithImports("System", "System.Collections.Generic", "System.Linq", "System.Text.Json", "System.Threading", "System.Threading.Tasks", "OpenTap", "OpenTap.Ai.Scripting");
	readonly CSharpScriptState saved = saved ?? throw new ArgumentNullException(nameof(saved));
	/// <summary>
	/// Serializes ExecuteAsync and GetValueAsync, because both read and replace state.
	/// </summary>
	readonly SemaphoreSlim gate = new(1, 1);
	readonly InteractiveAssemblyLoader assemblyLoader = new();
	readonly HashSet<Assembly> registeredAssemblies = [];
	/// <summary>
	/// Null until the first submission or restoration completes; every later run continues from it.
	/// </summary>
	ScriptState<object>? state;

	public async Task<Completion> ExecuteAsync(string code, CancellationToken ct)
	{
		await gate.WaitAsync(ct);
		try
		{
			compilations?.RegisterDependencies(assemblyLoader, registeredAssemblies);
			// Restoring before compiling lets the new code refer to saved variables by name.
			if (saved.Variables.Count > 0) await RestoreVariablesAsync(ct);
			var options = Options(compilations);
			var script = state is null ? CSharpScript.Create<object>(code, options, assemblyLoader: assemblyLoader) : state.Script.ContinueWith<object>(code, options);
			// Runs before execution, so an invalid [Persist] declaration throws and leaves state
			// unchanged.
			var persistedVariables = FindPersistedVariables(script.GetCompilation());
			var submission = state is null ? await script.RunAsync(cancellationToken: ct) : await script.RunFromAsync(state, ct);
			// If cancellation arrives after the run, state keeps the previous submission.
			ct.ThrowIfCancellationRequested();
			state = submission;
			BindVariables(submission, persistedVariables);
			return new(submission.ReturnValue);
		}
		finally { gate.Release(); }
	}

	internal async Task<object?> GetValueAsync(CSharpScriptVariable variable, CancellationToken ct)
	{
		await gate.WaitAsync(ct);
		try
		{
			// Only variables held in this runtime's saved list are accepted.
			if (!saved.Variables.Contains(variable)) throw new ArgumentException("The variable does not belong to this script runtime.", nameof(variable));
			if (!variable.IsBound)
			{
				compilations?.RegisterDependencies(assemblyLoader, registeredAssemblies);
				await RestoreVariablesAsync(ct);
			}
			// A variable still unbound here had its declaration fail, because
			// RestoreVariablesAsync swallows such errors.
			return variable.IsBound ? variable.Value : throw new InvalidOperationException($"Could not restore script variable '{variable.Name}'.");
		}
		finally { gate.Release(); }
	}

	async Task RestoreVariablesAsync(CancellationToken ct)
	{
		var scriptOptions = Options(compilations);
		foreach (var variable in saved.Variables.ToArray())
		{
			ct.ThrowIfCancellationRequested();
			// Names already declared in the live state need no restoration.
			if (state is not null && state.Variables.Any(live => live.Name == variable.Name)) continue;
			// For TypeName "global::System.Int32" and Name "count" this gives
			// "global::System.Int32 @count = default(global::System.Int32);"; the @ lets a keyword
			// serve as a name.
			var declaration = $$"""{{variable.TypeName}} @{{variable.Name}} = default({{variable.TypeName}});""";
			// A failing declaration is skipped so the rest can still be restored; only
			// cancellation through ct propagates.
			try
			{
				var script0 = state is null ? CSharpScript.Create<object>(declaration, scriptOptions, assemblyLoader: assemblyLoader) : state.Script.ContinueWith<object>(declaration, scriptOptions);
				var submission = state is null ? await script0.RunAsync(cancellationToken: ct) : await script0.RunFromAsync(state, ct);
				variable.Restore(submission.GetVariable(variable.Name));
				state = submission;
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
			catch (Exception) { }
		}
	}

	/// <summary>
	/// Rebuilt on each call so references added to the compilation session later are picked up.
	/// </summary>
	static ScriptOptions Options(CSharpCompilationSession? compilations) =>
		BaseOptions.WithReferences(CSharpCompileTool.References()).AddReferences(compilations?.References() ?? []);

	/// <summary>
	/// Maps each top-level field declared in the submission to its fully qualified type name when
	/// marked [Persist], otherwise to null.
	/// </summary>
	static Dictionary<string, string?> FindPersistedVariables(Compilation compilation)
	{
		var result = new Dictionary<string, string?>(StringComparer.Ordinal);
		foreach (var tree in compilation.SyntaxTrees)
		foreach (var declarator in tree.GetRoot().DescendantNodes().OfType<VariableDeclaratorSyntax>())
		if (compilation.GetSemanticModel(tree).GetDeclaredSymbol(declarator) is IFieldSymbol field)
		{
			// The attribute is matched by its full type name rather than by symbol identity.
			var persisted = field.GetAttributes().Any(attribute => attribute.AttributeClass?.ToDisplayString() == typeof(PersistAttribute).FullName);
			if (persisted && (!field.ContainingType.IsScriptClass || field.IsConst || field.IsReadOnly))
				throw new InvalidOperationException($"[Persist] variable '{field.Name}' must be a writable top-level variable.");
			if (field.ContainingType.IsScriptClass)
			{
				if (persisted && !CanRestoreType(field.Type)) throw new InvalidOperationException($"[Persist] variable '{field.Name}' requires a named type from a regular assembly.");
				result[field.Name] = persisted ? field.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) : null;
			}
		}
		return result;
	}

	/// <summary>
	/// Arrays are judged by element type and generic types by all their type arguments, so
	/// List&lt;int&gt; and int[] pass, while anonymous, ref-like, script-defined and other symbol
	/// kinds fail.
	/// </summary>
	static bool CanRestoreType(ITypeSymbol type) => type switch
	{
		IArrayTypeSymbol array => CanRestoreType(array.ElementType),
		INamedTypeSymbol named => !named.IsAnonymousType && !named.IsRefLikeType && !IsScriptDefined(named) && named.TypeArguments.All(CanRestoreType),
		IDynamicTypeSymbol => true,
		_ => false,
	};

	/// <summary>
	/// A type counts as script-defined when it or any enclosing type is the script class, or when
	/// it is declared in source.
	/// </summary>
	static bool IsScriptDefined(INamedTypeSymbol type)
	{
		for (var current = type; current is not null; current = current.ContainingType)
			if (current.IsScriptClass) return true;
		return type.Locations.Any(location => location.IsInSource);
	}

	void BindVariables(ScriptState<object> submission, Dictionary<string, string?> declarations)
	{
		foreach (var (name, typeName) in declarations)
		{
			// A redeclared name replaces its old entry; a null type name (not persisted) only
			// removes it.
			saved.Variables.RemoveAll(variable => variable.Name == name);
			if (typeName is null) continue;
			var variable = new CSharpScriptVariable { Name = name, TypeName = typeName };
			variable.Bind(submission.GetVariable(name)!);
			saved.Variables.Add(variable);
		}
	}

	internal sealed record Completion(object? Value);
}
