/*
 * Picks identifier names that are free at a given point in the code. CreateUniqueName builds a
 * test that rejects a name if it is written as an identifier inside the context node or if the
 * semantic model sees it there. GenerateUniqueName then appends 1, 2, 3 and so on to the base name
 * until the test passes.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace TalreTec.CodeEnchanter.Core
{
  class UniqueNameGenerator
  {
    readonly SemanticModel _semanticModel;
    internal SemanticModel SemanticModel
    {
      get
      {
        return _semanticModel;
      }
    }

    internal UniqueNameGenerator(SemanticModel semanticModel)
    {
      _semanticModel = semanticModel;
    }

    internal string CreateUniqueName(SyntaxNode contextNode, string baseName, INamespaceOrTypeSymbol container)
    {
      // A lazy query, so every candidate that is tested scans the context's tokens again.
      var identifierNames = contextNode
                            .DescendantTokens()
                            .Where(t => t.Kind() == SyntaxKind.IdentifierToken)
                            .Select(t => t.Text);
      var position = contextNode.SpanStart;
      var classDeclarationSyntax = contextNode as ClassDeclarationSyntax;
      if(classDeclarationSyntax != null)
      {
        // For a class, symbols are looked up just inside its opening brace, so that class's
        // members count as taken.
        position = classDeclarationSyntax.OpenBraceToken.SpanStart;
      }
      return GenerateUniqueName(baseName, string.Empty, n => 
                                !identifierNames.Contains(n) && 
                                _semanticModel.LookupSymbols(position, container, n).IsEmpty);
    }

    /// <summary>
    /// Example: with baseName "item", an empty extension, and "item" and "item1" taken, it tries
    /// item, item1 and item2, and returns "item2".
    /// </summary>
    private static string GenerateUniqueName(string baseName, string extension, Func<string, bool> canUse)
    {
      if (!string.IsNullOrEmpty(extension) && extension[0] != '.')
      {
        extension = "." + extension;
      }

      string name = baseName + extension;

      int i = 1;
      while(!canUse(name))
      {
        name = baseName + i.ToString() + extension;
        i++;
      }

      return name;
    }
  }
}
