/*
 * Static extension helpers for a Roslyn-based C# rewriter. The type predicates walk a symbol's
 * base-class chain and, for a type parameter, test its constraint types instead. The
 * parameter-list helpers match parameters against reflected Type arrays or dotted type names. The
 * syntax helpers edit code by turning removed nodes into line comments, and they insert statements
 * above or below others while rebuilding their trivia through CreateLeadingTrivia and
 * CreateTrailingTrivia. Every method is static and returns new immutable nodes or values; the only
 * shared data is the static table of Unity class names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace TalreTec.CodeEnchanter.Core {
	internal static class Extensions {
		/// <summary>
		/// True when the type, or any class it inherits from, has exactly this simple name in this
		/// namespace. A type parameter is judged only by its constraint types. Only the BaseType
		/// chain is walked, so implemented interfaces are never examined. The namespace is compared
		/// through its dotted ToString form, such as "UnityEngine" or "System.Collections".
		/// </summary>
		internal static bool IsTypeCheck(this ITypeSymbol type, string containingNamespace, string name) {
			do {
				// A type parameter ends the walk at once: the result is whether any constraint
				// type matches, checked recursively. An unconstrained parameter therefore yields
				// false.
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsTypeCheck(containingNamespace, name));
				}
				if (type.Name == name && type.ContainingNamespace.ToString() == containingNamespace) {
					return true;
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// Same base-chain walk as IsTypeCheck, but accepts any of the three Unity vector structs.
		/// Vector2Int and Vector3Int do not match because the names are compared exactly.
		/// </summary>
		internal static bool IsTypeUnityVector(this ITypeSymbol type) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsTypeUnityVector());
				}
				if (type.Name == "Vector2" || type.Name == "Vector3" || type.Name == "Vector4") {
					if (type.ContainingNamespace.ToString() == "UnityEngine") {
						return true;
					}
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// Stripping the node's own outer trivia first means that a directive just above or just
		/// after the node is ignored. Only directives inside it count, such as an #if between two
		/// statements of a method body.
		/// </summary>
		internal static bool HasDirective(this SyntaxNode node) {
			return node
				.WithoutLeadingTrivia()
				.WithoutTrailingTrivia()
				.DescendantTrivia()
				.Any(t => t.IsDirective);
		}

		/// <summary>
		/// True when the method does nothing observable in its body. Empty statements, local
		/// function declarations and a bare "return;" are skipped, and any other statement returns
		/// false. For example, "{ ; return; }" gives true and "{ return 0; }" gives false. A
		/// declaration with neither a body nor an expression body, such as an abstract or partial
		/// one, also gives true. An expression-bodied member always gives false.
		/// </summary>
		internal static bool IsEmptyBodied(this BaseMethodDeclarationSyntax node) {
			if (node.Body != null) {
				foreach (var s in node.Body.Statements) {
					if (s.Kind() == SyntaxKind.EmptyStatement || s.Kind() == SyntaxKind.LocalFunctionStatement) {
						continue;
					} else if (s.Kind() == SyntaxKind.ReturnStatement) {
						if (((ReturnStatementSyntax)s).Expression != null) {
							return false;
						}
						continue;
					}
					return false;
				}
			} else if (node.ExpressionBody != null) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Renders the node's tokens as "//" comment trivia, one comment per source line. A line
		/// ends at each token whose trailing trivia holds an end-of-line. The result is meant to
		/// become leading trivia of another node, as Remove does.
		/// </summary>
		internal static SyntaxTriviaList CommentOut(this SyntaxNode node) {
			var newLeadingTrivia = new SyntaxTriviaList();

			var descendantTokens = node.DescendantTokens();
			var toCommentOut =  new List<SyntaxToken>();
			foreach (var descendantToken in descendantTokens) {
				toCommentOut.Add(descendantToken);
				if (descendantToken.TrailingTrivia.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
					// BuildTriviaLine uses ToFullString, so this token's end-of-line becomes part
					// of the comment text rather than a separate trivia.
					newLeadingTrivia = BuildTriviaLine(newLeadingTrivia, toCommentOut);
					toCommentOut.Clear();
				}
			}
			// The last source line of the node had no end-of-line of its own. It still gets a
			// comment, followed by a newline and the indentation the node's first remaining token
			// had.
			if (toCommentOut.Any()) {
				var afterTrivia = toCommentOut[0].LeadingTrivia;
				if (afterTrivia.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
					// Finds the last end-of-line in that leading trivia. Skip keeps that
					// end-of-line and everything after it. For example, [EOL, ws] gives back [EOL,
					// ws]; a comment before the EOL is dropped from this tail.
					var afterTriviaIndex = -1;
					for (var i=0; i<afterTrivia.Count; i++) {
						if (afterTrivia[i].Kind() == SyntaxKind.EndOfLineTrivia) {
							afterTriviaIndex = i;
						}
					}
					afterTrivia = new SyntaxTriviaList().AddRange(afterTrivia.Skip(afterTriviaIndex));
				}
				newLeadingTrivia = BuildTriviaLine(newLeadingTrivia, toCommentOut);
				// A newline is added only when the tail has none, so the code that follows the
				// comment starts on a fresh line.
				if (!afterTrivia.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
					newLeadingTrivia = newLeadingTrivia.Add(SyntaxFactory.EndOfLine(Environment.NewLine));
				}
				newLeadingTrivia = newLeadingTrivia.AddRange(afterTrivia);
			}
			return newLeadingTrivia;
		}

		/// <summary>
		/// Appends one commented line to the trivia. The first token's leading trivia, such as
		/// indentation or earlier comments, is kept as real trivia. Everything after it is
		/// flattened into a single comment string, including the leading trivia of later tokens.
		/// For the tokens "x", "=", "1", ";" with spaces between them and "\n" after ";", the
		/// comment is "//x = 1;\n".
		/// </summary>
		private static SyntaxTriviaList BuildTriviaLine(SyntaxTriviaList trivia, List<SyntaxToken> currentList) {
			var sCommented = currentList[0].LeadingTrivia;
			trivia = trivia.AddRange(sCommented);
			var lineText = "//" + currentList[0].WithoutTrivia().ToFullString();
			lineText += currentList[0].TrailingTrivia.ToFullString();
			for (var i=1; i<currentList.Count; i++) {
				lineText += currentList[i].ToFullString();
			}
			trivia = trivia.Add(SyntaxFactory.Comment(lineText));
			return trivia;
		}

		/// <summary>
		/// Replaces childNode with its commented-out text. childNodeIndex must be the child's
		/// position in ChildNodes before removal. After RemoveNode the same index points at the
		/// former next sibling. The comments go in front of that sibling's leading trivia, or in
		/// front of the parent's last token, such as a closing brace, when the child was last. If
		/// the parent has no direct tokens, Last throws.
		/// </summary>
		internal static SyntaxNode Remove(this SyntaxNode node, SyntaxNode childNode, int childNodeIndex) {
			var trivia = childNode.CommentOut();		// New leading trivia
			// The comment trivia already contains the child's own leading trivia, so the child is
			// removed with KeepNoTrivia to avoid keeping it twice.
			node = node.RemoveNode(childNode, SyntaxRemoveOptions.KeepNoTrivia);
			var followNode = node.ChildNodes().ElementAtOrDefault(childNodeIndex);
			if (followNode != null) {
				trivia = trivia.AddRange(followNode.GetLeadingTrivia());
				node = node.ReplaceNode(followNode, followNode.WithLeadingTrivia(trivia));
			}
			else {
				var lastToken = node.ChildTokens().Last();
				trivia = trivia.AddRange(lastToken.LeadingTrivia);
				node = node.ReplaceToken(lastToken, lastToken.WithLeadingTrivia(trivia));
			}
			return node;
		}

		/// <summary>
		/// True when every parameter's type equals the matching reflected Type, position by
		/// position. A null array matches only an empty parameter list, and a count mismatch is
		/// false. Any ref, out or params parameter makes the whole list fail, even if its type
		/// matches.
		/// </summary>
		internal static bool IsEqualTo(this SeparatedSyntaxList<ParameterSyntax> parameters, Type[] typeArray, SemanticModel semanticModel) {
			if (typeArray == null) {
				if (parameters.Count == 0) {
					return true;
				}
				return false;
			}
			if (parameters.Count == typeArray.Length) {
				for (var i=0; i<parameters.Count; i++) {
					var parameter = parameters[i];
					if (parameter.Modifiers.Any(m => m.Kind() == SyntaxKind.RefKeyword || m.Kind() == SyntaxKind.OutKeyword || m.Kind() == SyntaxKind.ParamsKeyword)) {
						return false;
					}
					var typeSymbol = semanticModel.GetTypeInfo(parameter.Type).Type;
					var type = typeArray[i];
					if (!TypeSymbolMatchesType(typeSymbol, type, semanticModel)) {
						return false;
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Like the Type[] overload, but each entry is a dotted full name. It is split at the last
		/// dot, so "UnityEngine.Collision" gives namespace "UnityEngine" and name "Collision". An
		/// entry with no dot makes LastIndexOf return -1, and Substring then throws. Unlike
		/// IsTypeCheck, only the exact type is compared, not its base classes. Generic arguments
		/// are ignored because Name omits them.
		/// </summary>
		internal static bool IsEqualTo(this SeparatedSyntaxList<ParameterSyntax> parameters, string[] typeArray, SemanticModel semanticModel) {
			if (typeArray == null) {
				if (parameters.Count == 0) {
					return true;
				}
				return false;
			}
			if (parameters.Count == typeArray.Length) {
				for (var i=0; i<parameters.Count; i++) {
					var parameter = parameters[i];
					if (parameter.Modifiers.Any(m => m.Kind() == SyntaxKind.RefKeyword || m.Kind() == SyntaxKind.OutKeyword || m.Kind() == SyntaxKind.ParamsKeyword)) {
						return false;
					}
					var typeSymbol = semanticModel.GetTypeInfo(parameter.Type).Type;
					var type = typeArray[i];
					var lastDotIndex = type.LastIndexOf('.');
					var namespaceString = type.Substring(0, lastDotIndex);
					var nameString = type.Substring(lastDotIndex + 1);
					var isTypeCheck = typeSymbol.Name == nameString && typeSymbol.ContainingNamespace.ToString() == namespaceString;
					if (!isTypeCheck) {
						return false;
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Base-chain walk for UnityEngine.MonoBehaviour. Any user script that derives from it,
		/// directly or through other classes, matches.
		/// </summary>
		internal static bool IsTypeUnityMonoBehaviour(this ITypeSymbol type) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsTypeUnityMonoBehaviour());
				}
				if (type.Name == "MonoBehaviour" && type.ContainingNamespace.ToString() == "UnityEngine") {
					return true;
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// For array types, the symbol must also be an array of the same rank whose element type
		/// resolves to the same symbol. For example, int[,] needs rank 2 and element System.Int32.
		/// Other types are compared as a whole after GetTypeSymbolForType resolves them in the
		/// compilation.
		/// </summary>
		private static bool TypeSymbolMatchesType(ITypeSymbol typeSymbol, Type type, SemanticModel semanticModel) {
			if (type.IsArray) {
				if (typeSymbol.TypeKind == TypeKind.Array) {
					var arrayTypeSymbol = typeSymbol as IArrayTypeSymbol;
					var rank = type.GetArrayRank();
					if (arrayTypeSymbol.Rank != rank) {
						return false;
					}
					var elementTypeSymbol = GetTypeSymbolForType(type.GetElementType(), semanticModel);
					return arrayTypeSymbol.ElementType.Equals(elementTypeSymbol);
				}
				return false;
			}

			return GetTypeSymbolForType(type, semanticModel).Equals(typeSymbol);
		}

		/// <summary>
		/// Maps a reflected Type to the compilation's symbol by metadata name. For a constructed
		/// generic such as List&lt;int&gt;, the definition "System.Collections.Generic.List`1" is
		/// looked up, and each argument is resolved recursively before Construct is called.
		/// GetTypeByMetadataName returns null when the compilation does not contain the type.
		/// </summary>
		private static INamedTypeSymbol GetTypeSymbolForType(Type type, SemanticModel semanticModel) {
			if (type.IsConstructedGenericType) {
				var genericTypeSymbols = from genericTypeArgument in type.GenericTypeArguments select GetTypeSymbolForType(genericTypeArgument, semanticModel);
				var typeDefinition = type.GetGenericTypeDefinition();
				var typeDefinitionSymbol = semanticModel.Compilation.GetTypeByMetadataName(typeDefinition.FullName);
				return typeDefinitionSymbol.Construct(genericTypeSymbols.ToArray());
			}

			return semanticModel.Compilation.GetTypeByMetadataName(type.FullName);
		}

		public static string ToLog(this SyntaxNode node) {
			if (node == null) {
				return "<NULL>";
			}
			var startLine = node.SyntaxTree.GetLineSpan(node.Span).StartLinePosition.Line;
			var endLine = node.SyntaxTree.GetLineSpan(node.Span).EndLinePosition.Line;
			var position = startLine == endLine ? string.Format("{0}", startLine) : string.Format("{0}-{1}", startLine, endLine);
			var span = string.Format("{0}-{1}", node.FullSpan.Start, node.FullSpan.End);
			var len = string.Format("{0}", node.FullSpan.Length);
			var type = node.GetType().ToString().Replace("Microsoft.CodeAnalysis.CSharp.Syntax.", "") ?? "";
			var rootLen = string.Format("{0}", node.SyntaxTree.GetRoot().FullSpan.Length);
			return  $"<'{position}','{span}','{len}','{type}','{rootLen}'>";
		}

		/// <summary>
		/// For a span starting at 10 with length 5, gives "'10'-'15','5'".
		/// </summary>
		public static string ToLog(this TextSpan ts) {
			return string.Format("'{0}'-'{1}','{2}'", ts.Start, ts.End, ts.Length);
		}

		/// <summary>
		/// Upper-cases only the first character, using the invariant culture: "update" becomes
		/// "Update". Null or empty input gives an empty string.
		/// </summary>
		internal static string UppercaseFirst(this string s) {
			if (string.IsNullOrEmpty(s))
				return string.Empty;

			return s.First().ToString().ToUpperInvariant() + s.Substring(1);
		}

		/// <summary>
		/// Walks the base chain of a value type, looking for the signed 16-, 32- or 64-bit System
		/// integer types. The first reference type met returns false at once. Other integral types,
		/// such as byte or the unsigned ones, do not match.
		/// </summary>
		internal static bool IsIntegerType(this ITypeSymbol type) {
			do {
				if (type.IsReferenceType) {
					return false;
				}
				if (type.ContainingNamespace.ToString() == "" && type.Name == "int") {
					return true;
				}
				if (type.ContainingNamespace.ToString() == "System" && type.Name == "Int16") {
					return true;
				}
				if (type.ContainingNamespace.ToString() == "System" && type.Name == "Int32") {
					return true;
				}
				if (type.ContainingNamespace.ToString() == "System" && type.Name == "Int64") {
					return true;
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// Matches any UnityEngine type whose simple name is in UnityPredefinedClasses. With
		/// inheritance false, only the type itself is tested, or the constraints of a type
		/// parameter. With inheritance true, user classes deriving from, for example, MonoBehaviour
		/// also match.
		/// </summary>
		internal static bool IsTypeUnityPredefinedClass(this ITypeSymbol type, bool inheritance = true) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsTypeUnityPredefinedClass(inheritance));
				}
				if (type.ContainingNamespace.ToString() == "UnityEngine" && UnityPredefinedClasses.Contains(type.Name)) {
					return true;
				}
				if (!inheritance) {
					return false;
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// True for expressions that are not names or types (TypeSyntax covers identifiers and
		/// generic names), this, base, a.b, a parenthesized expression, a call, an indexer or
		/// ?.member. For example, "a + b" or "x as T" gives true, while "a.b", "f(x)" and "arr[i]"
		/// give false. Null gives false.
		/// </summary>
		internal static bool IsRequiringParenthese(this ExpressionSyntax expression) {
			if (expression == null) {
				return false;
			}
			if (expression as TypeSyntax == null &&
				!expression.IsKind(SyntaxKind.ThisExpression) &&
				!expression.IsKind(SyntaxKind.BaseExpression) &&
				!expression.IsKind(SyntaxKind.SimpleMemberAccessExpression) &&
				!expression.IsKind(SyntaxKind.ParenthesizedExpression) &&
				!expression.IsKind(SyntaxKind.InvocationExpression) &&
				!expression.IsKind(SyntaxKind.ElementAccessExpression) &&
				!expression.IsKind(SyntaxKind.MemberBindingExpression)) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Matches System.Single, Double and Decimal, that is float, double and decimal, following
		/// the base chain and type-parameter constraints as the other predicates do.
		/// </summary>
		internal static bool IsTypeSystemFloatingNumber(this ITypeSymbol type) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsTypeSystemFloatingNumber());
				}
				if (type.Name == "Single" || type.Name == "Double" || type.Name == "Decimal") {
					if (type.ContainingNamespace.ToString() == "System") {
						return true;
					}
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// Same test, but it also reports which of the three types matched. The first constraint
		/// type that matches supplies the flags. Every path that returns false sets all three flags
		/// to false, so callers can read them whatever the result.
		/// </summary>
		internal static bool IsTypeSystemFloatingNumber(this ITypeSymbol type, out bool isFloat, out bool isDouble, out bool isDecimal) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					foreach (ITypeSymbol constraintType in ((ITypeParameterSymbol)type).ConstraintTypes) {
						if (constraintType.IsTypeSystemFloatingNumber(out isFloat, out isDouble, out isDecimal)) {
							return true;
						}
					}
					isFloat = isDouble = isDecimal = false;
					return false;
				}
				else if (type.Name == "Single" || type.Name == "Double" || type.Name == "Decimal") {
					if (type.ContainingNamespace.ToString() == "System") {
						isFloat = type.Name == "Single";
						isDouble = type.Name == "Double";
						isDecimal = type.Name == "Decimal";
						return true;
					}
				}
				type = type.BaseType;
			} while (type != null);
			isFloat = isDouble = isDecimal = false;
			return false;
		}

		/// <summary>
		/// Covers the Unity vector structs plus Color, the types this code treats as supporting "/"
		/// in Unity. Vector2Int and Color32 do not match by name.
		/// </summary>
		internal static bool IsUnityTypeWithOperatorDivision(this ITypeSymbol type) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsUnityTypeWithOperatorDivision());
				}
				if (type.Name == "Vector2" || type.Name == "Vector3" || type.Name == "Vector4" || type.Name == "Color") {
					if (type.ContainingNamespace.ToString() == "UnityEngine") {
						return true;
					}
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// True only when both lists contain at least one trivia other than whitespace or
		/// end-of-line, such as a comment or directive. Those filtered items must also be equal in
		/// number and pairwise equivalent. Two lists holding only whitespace give false. The
		/// filtered sequences are re-enumerated by ElementAt, so the cost grows quadratically with
		/// their length.
		/// </summary>
		private static bool CreateTriviaAux_UseNonWhiteSpace(SyntaxTriviaList a, SyntaxTriviaList b) {
			var ret = false;
			var aFiltered = a.Where(t => t.Kind() != SyntaxKind.WhitespaceTrivia && t.Kind() != SyntaxKind.EndOfLineTrivia);
			var bFiltered = b.Where(t => t.Kind() != SyntaxKind.WhitespaceTrivia && t.Kind() != SyntaxKind.EndOfLineTrivia);
			if (aFiltered.Any() && bFiltered.Any()) {
				if (aFiltered.Count() == bFiltered.Count()) {
					ret = true;
					for (var i = 0; i < aFiltered.Count(); i++) {
						if (!aFiltered.ElementAt(i).IsEquivalentTo(bFiltered.ElementAt(i))) {
							ret = false;
							break;
						}
					}
				}
			}
			return ret;
		}

		private static SyntaxTriviaList CreateLeadingTrivia(SyntaxTriviaList a, SyntaxTriviaList b) {

			// Comparing NonWhiteSpace, find a list with more items
			if (CreateTriviaAux_UseNonWhiteSpace(a, b)) {
				// Ties go to b.
				return a.Count > b.Count ? a : b;
			}

			// Pick the one that after EOL trivia
			var eolTrivia = a.LastOrDefault(t => t.Kind() == SyntaxKind.EndOfLineTrivia);
			var aCount = eolTrivia.Kind() == SyntaxKind.None ? 0 : a.IndexOf(eolTrivia) + 1;
			var aAfterEol = a.Skip(aCount);
			eolTrivia = b.LastOrDefault(t => t.Kind() == SyntaxKind.EndOfLineTrivia);
			var bCount = eolTrivia.Kind() == SyntaxKind.None ? 0 : b.IndexOf(eolTrivia) + 1;
			var bAfterEol = b.Skip(bCount);

			// WhiteSpace and EOL only, find a list with more indentation
			aAfterEol = aAfterEol.Where(t => t.Kind() == SyntaxKind.WhitespaceTrivia || t.Kind() == SyntaxKind.EndOfLineTrivia);
			bAfterEol = bAfterEol.Where(t => t.Kind() == SyntaxKind.WhitespaceTrivia || t.Kind() == SyntaxKind.EndOfLineTrivia);
			return aAfterEol.Count() <= bAfterEol.Count() ? new SyntaxTriviaList(bAfterEol) : new SyntaxTriviaList(aAfterEol);
		}

		/// <summary>
		/// Merges two candidate trailing trivia lists into one. A list that ends the line is
		/// preferred, and otherwise the shorter one is chosen. When both hold the same comments,
		/// the original lists are returned intact. On any other path comments are dropped and only
		/// whitespace and end-of-line trivia remain.
		/// </summary>
		private static SyntaxTriviaList CreateTrailingTrivia(SyntaxTriviaList a, SyntaxTriviaList b) {

			// Comparing NonWhiteSpace, prefer a list with EOL, otherwise fewer items
			if (CreateTriviaAux_UseNonWhiteSpace(a, b)) {
				if (a.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
					if (!b.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
						return a;
					}
				}
				if (!a.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
					if (b.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
						return b;
					}
				}
				// Both lists either have or lack an end-of-line here. The one with fewer items
				// wins, and b wins on a tie.
				return a.Count >= b.Count ? b : a;
			}

			// Pick the one with EOL trivia
			var aBeforeEol = a.Where(t => t.Kind() == SyntaxKind.WhitespaceTrivia || t.Kind() == SyntaxKind.EndOfLineTrivia);
			var bBeforeEol = b.Where(t => t.Kind() == SyntaxKind.WhitespaceTrivia || t.Kind() == SyntaxKind.EndOfLineTrivia);
			if (aBeforeEol.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
				if (!bBeforeEol.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
					return new SyntaxTriviaList(aBeforeEol);
				}
			}
			if (!aBeforeEol.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
				if (bBeforeEol.Any(t => t.Kind() == SyntaxKind.EndOfLineTrivia)) {
					return new SyntaxTriviaList(bBeforeEol);
				}
			}

			// WhiteSpace and EOL only, find a list with fewer items
			return aBeforeEol.Count() >= bBeforeEol.Count() ? new SyntaxTriviaList(bBeforeEol) : new SyntaxTriviaList(aBeforeEol);
		}

		/// <summary>
		/// Works out what ends the first line of a loop header, so that a statement inserted above
		/// can end its line the same way. The keyword, the closing parenthesis and an opening brace
		/// on the same line are merged through CreateTrailingTrivia. For a do statement the keyword
		/// is merged with the brace, or with the end of a non-block body. Other statements use
		/// their own trailing trivia.
		/// </summary>
		private static SyntaxTriviaList FirstLineTrailingTrivia(StatementSyntax s) {
			var statement = s as ForEachStatementSyntax;
			if (statement != null) {
				var ret = CreateTrailingTrivia(statement.ForEachKeyword.TrailingTrivia, statement.CloseParenToken.TrailingTrivia);
				var block = statement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
				}
				return ret;
			}

			var forStatement = s as ForStatementSyntax;
			if (forStatement != null) {
				var ret = CreateTrailingTrivia(forStatement.ForKeyword.TrailingTrivia, forStatement.CloseParenToken.TrailingTrivia);
				var block = forStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
				}
				return ret;
			}

			var whileStatement = s as WhileStatementSyntax;
			if (whileStatement != null) {
				var ret = CreateTrailingTrivia(whileStatement.WhileKeyword.TrailingTrivia, whileStatement.CloseParenToken.TrailingTrivia);
				var block = whileStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
				}
				return ret;
			}

			var doStatement = s as DoStatementSyntax;
			if (doStatement != null) {
				var ret = doStatement.DoKeyword.TrailingTrivia;
				var block = doStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
				}
				else {
					ret = CreateTrailingTrivia(ret, doStatement.Statement.GetTrailingTrivia());
				}
				return ret;
			}

			return s.GetTrailingTrivia();
		}

		/// <summary>
		/// Gives the indentation the existing statement should keep on its next line once a
		/// statement is inserted above it. For loops this is the leading trivia of the opening
		/// parenthesis, merged with the block body's leading trivia when the body is a block. A do
		/// statement uses its block's leading trivia or, for a non-block body, the while keyword's.
		/// </summary>
		private static SyntaxTriviaList SecondLineLeadingTrivia(StatementSyntax s) {
			var statement = s as ForEachStatementSyntax;
			if (statement != null) {
				var ret = statement.OpenParenToken.LeadingTrivia;
				if (statement.Statement is BlockSyntax) {
					ret = CreateLeadingTrivia(ret, statement.Statement.GetLeadingTrivia());
				}
				return ret;
			}

			var forStatement = s as ForStatementSyntax;
			if (forStatement != null) {
				var ret = forStatement.OpenParenToken.LeadingTrivia;
				if (forStatement.Statement is BlockSyntax) {
					ret = CreateLeadingTrivia(ret, forStatement.Statement.GetLeadingTrivia());
				}
				return ret;
			}

			var whileStatement = s as WhileStatementSyntax;
			if (whileStatement != null) {
				var ret = whileStatement.OpenParenToken.LeadingTrivia;
				if (whileStatement.Statement is BlockSyntax) {
					ret = CreateLeadingTrivia(ret, whileStatement.Statement.GetLeadingTrivia());
				}
				return ret;
			}

			var doStatement = s as DoStatementSyntax;
			if (doStatement != null) {
				SyntaxTriviaList ret;
				if (doStatement.Statement is BlockSyntax) {
					ret = doStatement.Statement.GetLeadingTrivia();
				}
				else {
					ret = doStatement.WhileKeyword.LeadingTrivia;
				}
				return ret;
			}

			return s.GetLeadingTrivia();
		}

		/// <summary>
		/// Gives the leading trivia of the line that follows the statement, used by
		/// InsertStatementBelow for the new statement. The keyword, the opening parenthesis, the
		/// block and finally the closing brace are merged in turn, so the indentation of a closing
		/// brace on its own line can win.
		/// </summary>
		private static SyntaxTriviaList LastLineLeadingTrivia(StatementSyntax s) {
			var statement = s as ForEachStatementSyntax;
			if (statement != null) {
				var ret = CreateLeadingTrivia(statement.ForEachKeyword.LeadingTrivia, statement.OpenParenToken.LeadingTrivia);
				var block = statement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateLeadingTrivia(ret, block.GetLeadingTrivia());
					ret = CreateLeadingTrivia(ret, block.CloseBraceToken.LeadingTrivia);
				}
				return ret;
			}

			var forStatement = s as ForStatementSyntax;
			if (forStatement != null) {
				var ret = CreateLeadingTrivia(forStatement.ForKeyword.LeadingTrivia, forStatement.OpenParenToken.LeadingTrivia);
				var block = forStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateLeadingTrivia(ret, block.GetLeadingTrivia());
					ret = CreateLeadingTrivia(ret, block.CloseBraceToken.LeadingTrivia);
				}
				return ret;
			}

			var whileStatement = s as WhileStatementSyntax;
			if (whileStatement != null) {
				var ret = CreateLeadingTrivia(whileStatement.WhileKeyword.LeadingTrivia, whileStatement.OpenParenToken.LeadingTrivia);
				var block = whileStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateLeadingTrivia(ret, block.GetLeadingTrivia());
					ret = CreateLeadingTrivia(ret, block.CloseBraceToken.LeadingTrivia);
				}
				return ret;
			}

			var doStatement = s as DoStatementSyntax;
			if (doStatement != null) {
				// For do, the candidates are the parenthesis and the while keyword that close the
				// statement, rather than the do keyword.
				var ret = CreateLeadingTrivia(doStatement.OpenParenToken.LeadingTrivia, doStatement.WhileKeyword.LeadingTrivia);
				var block = doStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateLeadingTrivia(ret, block.GetLeadingTrivia());
					ret = CreateLeadingTrivia(ret, block.CloseBraceToken.LeadingTrivia);
				}
				return ret;
			}

			return s.GetLeadingTrivia();
		}
		
		/// <summary>
		/// Gives how the existing statement's last inner line should end after something is
		/// inserted below it. The closing parenthesis, the opening brace and the trailing trivia of
		/// the block's last statement are merged in that order. An empty block skips the last step.
		/// </summary>
		private static SyntaxTriviaList SecondLastLineTrailingTrivia(StatementSyntax s) {
			var statement = s as ForEachStatementSyntax;
			if (statement != null) {
				var ret = statement.CloseParenToken.TrailingTrivia;
				var block = statement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
					if (block.Statements.Any()) {
						ret = CreateTrailingTrivia(ret, block.Statements.Last().GetTrailingTrivia());
					}
				}
				return ret;
			}

			var forStatement = s as ForStatementSyntax;
			if (forStatement != null) {
				var ret = forStatement.CloseParenToken.TrailingTrivia;
				var block = forStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
					if (block.Statements.Any()) {
						ret = CreateTrailingTrivia(ret, block.Statements.Last().GetTrailingTrivia());
					}
				}
				return ret;
			}

			var whileStatement = s as WhileStatementSyntax;
			if (whileStatement != null) {
				var ret = whileStatement.CloseParenToken.TrailingTrivia;
				var block = whileStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
					if (block.Statements.Any()) {
						ret = CreateTrailingTrivia(ret, block.Statements.Last().GetTrailingTrivia());
					}
				}
				return ret;
			}

			var doStatement = s as DoStatementSyntax;
			if (doStatement != null) {
				var ret = CreateTrailingTrivia(doStatement.DoKeyword.TrailingTrivia, doStatement.WhileKeyword.TrailingTrivia);
				var block = doStatement.Statement as BlockSyntax;
				if (block != null) {
					ret = CreateTrailingTrivia(ret, block.OpenBraceToken.TrailingTrivia);
					if (block.Statements.Any()) {
						ret = CreateTrailingTrivia(ret, block.Statements.Last().GetTrailingTrivia());
					}
				}
				return ret;
			}

			return s.GetTrailingTrivia();
		}

		/// <summary>
		/// Inserts a statement directly before existing, which must be a direct statement of block.
		/// The new statement takes existing's leading trivia and a line ending merged from the
		/// previous statement, or the opening brace, and existing's first line. existing then gets
		/// its leading trivia merged with SecondLineLeadingTrivia. On return, both ref arguments
		/// point at the nodes inside the returned block, so callers can keep editing that block
		/// with them.
		/// </summary>
		internal static BlockSyntax InsertStatementAbove<StatementType1, StatementType2>(this BlockSyntax block, ref StatementType1 existing, ref StatementType2 inserted) where StatementType1 : StatementSyntax where StatementType2 : StatementSyntax {
			var i = block.Statements.IndexOf(existing);
			// This is the trailing trivia of the previous line, either the previous statement or
			// the opening brace when existing is first. It serves as one candidate line ending for
			// the inserted statement.
			var leadingTrivia = i > 0 ? block.Statements[i - 1].GetTrailingTrivia() : block.OpenBraceToken.TrailingTrivia;

			inserted = inserted
				.WithLeadingTrivia(existing.GetLeadingTrivia())
				.WithTrailingTrivia(CreateTrailingTrivia(leadingTrivia, FirstLineTrailingTrivia(existing)));
			var newStatements = block.Statements;
			newStatements = newStatements.Insert(i, inserted);

			// Replace looks up existing in newStatements by node, so existing has to be re-read
			// from that list rather than taken from the old block.
			inserted = (StatementType2) newStatements[i];
			existing = (StatementType1) newStatements[i + 1];
			var newExisting = existing.WithLeadingTrivia(CreateLeadingTrivia(existing.GetLeadingTrivia(), SecondLineLeadingTrivia(existing)));
			newStatements = newStatements.Replace(existing, newExisting);
			var newBlock = block.WithStatements(newStatements);
			// WithStatements creates new nodes, so both references are re-read once more by index
			// from the returned block.
			inserted = (StatementType2) newBlock.Statements[i];
			existing = (StatementType1) newBlock.Statements[i + 1];
			return newBlock;
		}

		/// <summary>
		/// Mirror of InsertStatementAbove. The new statement goes directly after existing and takes
		/// existing's trailing trivia. Its leading trivia is merged from the next statement, or the
		/// closing brace when existing is last, and from LastLineLeadingTrivia. existing's trailing
		/// trivia is then merged with SecondLastLineTrailingTrivia. Both ref arguments are
		/// refreshed to the nodes in the returned block.
		/// </summary>
		internal static BlockSyntax InsertStatementBelow<StatementType1, StatementType2>(this BlockSyntax block, ref StatementType1 existing, ref StatementType2 inserted) where StatementType1 : StatementSyntax where StatementType2 : StatementSyntax {
			var i = block.Statements.IndexOf(existing);
			var trailingTrivia = i < block.Statements.Count - 1 ? block.Statements[i + 1].GetLeadingTrivia() : block.CloseBraceToken.LeadingTrivia;

			inserted = inserted
				.WithTrailingTrivia(existing.GetTrailingTrivia())
				.WithLeadingTrivia(CreateLeadingTrivia(trailingTrivia, LastLineLeadingTrivia(existing)));
			var newStatements = block.Statements;
			newStatements = newStatements.Insert(i + 1, inserted);

			inserted = (StatementType2) newStatements[i + 1];
			existing = (StatementType1) newStatements[i];
			var newExisting = existing.WithTrailingTrivia(CreateTrailingTrivia(existing.GetTrailingTrivia(), SecondLastLineTrailingTrivia(existing)));
			newStatements = newStatements.Replace(existing, newExisting);
			var newBlock = block.WithStatements(newStatements);
			inserted = (StatementType2) newBlock.Statements[i + 1];
			existing = (StatementType1) newBlock.Statements[i];
			return newBlock;
		}

		/// <summary>
		/// Finds out through reflection whether a local was declared with "var". It walks the
		/// runtime class chain of the symbol object for a class named SourceLocalSymbol and then
		/// reads its IsVar property. The property is looked up on the symbol's runtime type.
		/// Symbols of any other class, such as parameters, fields or locals from metadata, give
		/// false.
		/// </summary>
		internal static bool IsVarDeclaration(this ISymbol symbol) {
			var type = symbol.GetType();
			var classIsMatched = false;
			for (var t = type; t != null && !classIsMatched; t = t.BaseType) {
				classIsMatched = t.Name == "SourceLocalSymbol";
			}
			if (classIsMatched) {
				var isVarProperty = type.GetProperty("IsVar");
				var isVar = (bool)isVarProperty.GetValue(symbol);
				return isVar;
			}
			return false;
		}

		/// <summary>
		/// Base-chain walk for UnityEngine.GameObject, with the same type-parameter handling as the
		/// other predicates.
		/// </summary>
		internal static bool IsTypeUnityGameObject(this ITypeSymbol type) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsTypeUnityGameObject());
				}
				if (type.Name == "GameObject" && type.ContainingNamespace.ToString() == "UnityEngine") {
					return true;
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// Base-chain walk for UnityEngine.Component, so MonoBehaviour-derived classes also match.
		/// </summary>
		internal static bool IsTypeUnityComponent(this ITypeSymbol type) {
			do {
				if (type.Kind == SymbolKind.TypeParameter) {
					return ((ITypeParameterSymbol)type).ConstraintTypes.Any(t => t.IsTypeUnityComponent());
				}
				if (type.Name == "Component" && type.ContainingNamespace.ToString() == "UnityEngine") {
					return true;
				}
				type = type.BaseType;
			} while (type != null);
			return false;
		}

		/// <summary>
		/// Collapses a run made only of whitespace to nothing. [ws] becomes empty, while [ws, EOL]
		/// or [ws, comment] is returned unchanged. An empty input also gives the empty list,
		/// because All is true on an empty sequence.
		/// </summary>
		internal static IEnumerable<SyntaxTrivia> TrimSoloWhiteSpace(this IEnumerable<SyntaxTrivia> trivia) {
			if (trivia.All(t => t.Kind() == SyntaxKind.WhitespaceTrivia)) {
				return SyntaxTriviaList.Empty;
			}
			return trivia;
		}

		/// <summary>
		/// Simple names of UnityEngine types, tested by IsTypeUnityPredefinedClass against
		/// ITypeSymbol.Name together with the UnityEngine namespace check.
		/// </summary>
		private static string[] UnityPredefinedClasses = new string[]{"AccelerationEvent","AnchoredJoint2D","AndroidInput","AndroidJavaClass","AndroidJavaObject","AndroidJavaProxy","AndroidJNI","AndroidJNIHelper","Animation","AnimationClip","AnimationClipPair","AnimationCurve","AnimationEvent","AnimationInfo","AnimationState","Animator","AnimatorClipInfo","AnimatorControllerParameter","AnimatorOverrideController","AnimatorStateInfo","AnimatorTransitionInfo","AnimatorUtility","Application","AreaEffector2D","AssetBundle","AssetBundleCreateRequest","AssetBundleManifest","AssetBundleRequest","AsyncOperation","AudioChorusFilter","AudioClip","AudioConfiguration","AudioDistortionFilter","AudioEchoFilter","AudioHighPassFilter","AudioListener","AudioLowPassFilter","AudioRenderer","AudioReverbFilter","AudioReverbZone","AudioSettings","AudioSource","Avatar","AvatarBuilder","AvatarMask","Behaviour","BillboardAsset","BillboardRenderer","BitStream","BoneWeight","BoundingSphere","Bounds","BoundsInt","BoxCollider","BoxCollider2D","BuoyancyEffector2D","Cache","CachedAssetBundle","Caching","Camera","Canvas","CanvasGroup","CanvasRenderer","CapsuleCollider","CapsuleCollider2D","CharacterController","CharacterInfo","CharacterJoint","CircleCollider2D","Cloth","ClothSkinningCoefficient","ClothSphereColliderPair","ClusterInput","ClusterNetwork","Collider","Collider2D","ColliderDistance2D","Collision","Collision2D","Color","Color32","ColorUtility","CombineInstance","Compass","Component","CompositeCollider2D","ComputeBuffer","ComputeShader","ConfigurableJoint","ConstantForce","ConstantForce2D","ContactFilter2D","ContactPoint","ContactPoint2D","ControllerColliderHit","Coroutine","CrashReport","Cubemap","CubemapArray","CullingGroup","CullingGroupEvent","Cursor","CustomRenderTexture","CustomRenderTextureUpdateZone","CustomYieldInstruction","Debug","DetailPrototype","Display","DistanceJoint2D","DrivenRectTransformTracker","DynamicGI","EdgeCollider2D","Effector2D","EllipsoidParticleEmitter","Event","ExitGUIException","ExposedPropertyResolver","ExposedReference<T0>","FixedJoint","FixedJoint2D","Flare","FlareLayer","Font","FrameTiming","FrameTimingManager","FrictionJoint2D","FrustumPlanes","GameObject","GeometryUtility","Gizmos","GL","Gradient","GradientAlphaKey","GradientColorKey","Graphics","Grid","GridBrushBase","GridLayout","GUI","GUIContent","GUIElement","GUILayer","GUILayout","GUILayoutOption","GUILayoutUtility","GUISettings","GUISkin","GUIStyle","GUIStyleState","GUIText","GUITexture","GUIUtility","Gyroscope","Handheld","Hash128","HingeJoint","HingeJoint2D","HostData","HumanBone","HumanDescription","HumanLimit","HumanPose","HumanPoseHandler","HumanTrait","ImageConversion","Input","Joint","Joint2D","JointAngleLimits2D","JointDrive","JointLimits","JointMotor","JointMotor2D","JointSpring","JointSuspension2D","JointTranslationLimits2D","JsonUtility","Keyframe","LayerMask","LensFlare","Light","LightBakingOutput","LightmapData","LightmapSettings","LightProbeGroup","LightProbeProxyVolume","LightProbes","LineRenderer","LineUtility","LocationInfo","LocationService","LOD","LODGroup","Logger","MasterServer","MatchTargetWeightMask","Material","MaterialPropertyBlock","Mathf","Matrix4x4","Mesh","MeshCollider","MeshFilter","MeshParticleEmitter","MeshRenderer","Microphone","MonoBehaviour","Motion","MovieTexture","Network","NetworkMessageInfo","NetworkPlayer","NetworkView","NetworkViewID","Object","OcclusionArea","OcclusionPortal","ParticleAnimator","ParticleCollisionEvent","ParticleEmitter","ParticlePhysicsExtensions","ParticleRenderer","ParticleSystem","ParticleSystemRenderer","PhysicMaterial","Physics","Physics2D","PhysicsJobOptions2D","PhysicsMaterial2D","PhysicsUpdateBehaviour2D","Ping","Plane","PlatformEffector2D","PlayerPrefs","PlayerPrefsException","PointEffector2D","PolygonCollider2D","Pose","ProceduralMaterial","ProceduralPropertyDescription","ProceduralTexture","Projector","PropertyName","QualitySettings","Quaternion","Random","RangeInt","Ray","Ray2D","RaycastCommand","RaycastHit","RaycastHit2D","Rect","RectInt","RectOffset","RectTransform","RectTransformUtility","ReflectionProbe","RelativeJoint2D","RemoteSettings","RenderBuffer","Renderer","RendererExtensions","RenderSettings","RenderTargetSetup","RenderTexture","RenderTextureDescriptor","Resolution","ResourceRequest","Resources","Rigidbody","Rigidbody2D","RuntimeAnimatorController","ScalableBufferManager","Screen","ScreenCapture","ScriptableObject","Security","Shader","ShaderVariantCollection","SkeletonBone","SkinnedMeshRenderer","Skybox","SleepTimeout","SliderJoint2D","Social","SoftJointLimit","SoftJointLimitSpring","SortingLayer","SparseTexture","SphereCollider","SplatPrototype","SpringJoint","SpringJoint2D","Sprite","SpriteMask","SpriteRenderer","StateMachineBehaviour","StaticBatchingUtility","SurfaceEffector2D","SystemInfo","TargetJoint2D","Terrain","TerrainCollider","TerrainData","TerrainExtensions","TextAsset","TextGenerationSettings","TextGenerator","TextMesh","Texture","Texture2D","Texture2DArray","Texture3D","Time","Touch","TouchScreenKeyboard","TrailRenderer","Transform","Tree","TreeInstance","TreePrototype","UICharInfo","UILineInfo","UIVertex","Vector2","Vector2Int","Vector3","Vector3Int","Vector4","WaitForEndOfFrame","WaitForFixedUpdate","WaitForSeconds","WaitForSecondsRealtime","WaitUntil","WaitWhile","WebCamDevice","WebCamTexture","WheelCollider","WheelFrictionCurve","WheelHit","WheelJoint2D","WindZone","WWW","WWWForm","YieldInstruction"};
	}
}
