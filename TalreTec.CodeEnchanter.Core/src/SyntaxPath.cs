/*
 * Records where a node sits under its root: at each level, its index among the parent's child
 * nodes and its kind. TryResolve follows the same steps down another root, so the node can be found
 * again after its tree was replaced, and fails when a step no longer fits.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace TalreTec.CodeEnchanter.Core
{
  internal class SyntaxPath
  {
    readonly List<KeyValuePair<int, int>> steps = new List<KeyValuePair<int, int>>();

    internal SyntaxPath(SyntaxNode node)
    {
      for(; node.Parent != null; node = node.Parent)
      {
        var index = node.Parent.ChildNodes().TakeWhile(n => n != node).Count();
        steps.Insert(0, new KeyValuePair<int, int>(index, node.RawKind));
      }
    }

    internal bool TryResolve<T>(SyntaxNode root, out T node) where T : SyntaxNode
    {
      node = null;
      foreach(var step in steps)
      {
        root = root?.ChildNodes().ElementAtOrDefault(step.Key);
        if(root == null || root.RawKind != step.Value)
        {
          return false;
        }
      }
      node = root as T;
      return node != null;
    }
  }
}
