/*
 * Declares a rewriter with a display name, tooltip, count, node visit, and its document and
 * solution.
 */
using Microsoft.CodeAnalysis;

namespace TalreTec.CodeEnchanter.Core
{
  public interface IEnchanter
  {
    string Name { get; }
    string Tooltip { get; }
    int EnchantmentCount { get; set; }

    SyntaxNode Visit(SyntaxNode node);

    DocumentId DocumentId { get; set; }
    Solution Solution { get; set; }
  }
}
