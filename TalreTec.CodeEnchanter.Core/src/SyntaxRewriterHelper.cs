/*
 * Keeps a rewriter's current syntax node tied to a workspace solution while edits are made, and
 * builds helpers from that node. Update stores the document id and then syncs the node. If the
 * node's tree is not yet in the solution, the tree's root replaces that document's root. The
 * change is either applied to the workspace or kept in a private solution, and the node is then
 * found again in the result. The semantic model, editor, generator and watched-type caches are
 * cleared on every Update and rebuilt when next used, and IsSuccessfull turns false on any failed
 * sync until Reset.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Editing;
using Microsoft.CodeAnalysis.Options;
using Microsoft.CodeAnalysis.Simplification;
using TalreTec.CodeEnchanter.Common;

namespace TalreTec.CodeEnchanter.Core
{
  class SyntaxRewriterHelper
  {
    readonly Workspace workspace;
    /// <summary>
    /// When true, every sync is applied to the workspace and Solution reads the workspace's current
    /// solution; when false, changes only accumulate in _solution.
    /// </summary>
    readonly bool isUpdatingWorkspaceImmediately;
    /// <summary>
    /// Used only in deferred mode; it is set by SetSolution or by a sync.
    /// </summary>
    Solution _solution;
    internal bool IsSuccessfull { get; private set; }

    SyntaxNode node;
    /// <summary>
    /// The document whose root a sync replaces; it must be set before SyncSyntaxToWorkspace runs,
    /// as Update does, because a tree that is not yet in the solution can't be looked up by itself.
    /// </summary>
    DocumentId documentId;

    SemanticModel cachedSemanticModel;
    SyntaxEditor cachedSyntaxEditor;
    SyntaxGenerator cachedSyntaxGenerator;

    string watchedTypeName;
    INamedTypeSymbol cachedWatchedType;
    /// <summary>
    /// Not cleared by Update; the UniqueNameGenerator getter rebuilds it instead when its semantic
    /// model differs from the current one.
    /// </summary>
    UniqueNameGenerator cachedNameGenerator;

    internal SyntaxRewriterHelper(Workspace workspace, bool isUpdatingWorkspaceImmediately = true)
    {
      this.workspace = workspace;
      this.isUpdatingWorkspaceImmediately = isUpdatingWorkspaceImmediately;
    }

    void Workspace_WorkspaceFailed(object sender, WorkspaceDiagnosticEventArgs e)
    {
      ELogger.Log(ELogger.Level.warning, "Workspace failed '" + e + "'");
    }

    void Workspace_WorkspaceChanged(object sender, WorkspaceChangeEventArgs e)
    {
      ELogger.Log(ELogger.Level.warning, "Workspace changed '" + e + "'");
    }

    internal void SetSolution(Solution s)
    {
      // In immediate mode the workspace owns the solution, so the value passed in is ignored.
      if(!isUpdatingWorkspaceImmediately)
      {
        _solution = s;
      }
    }

    /// <summary>
    /// Only restores the flag; failures set it to false and nothing else sets it back.
    /// </summary>
    internal void Reset()
    {
      IsSuccessfull = true;
    }

    /// <summary>
    /// Returns the node as it sits in the solution after its tree is stored there, or returns the
    /// given node unchanged when its tree is already part of the solution or the node can't be
    /// found again.
    /// </summary>
    SyntaxNode SyncSyntaxToWorkspace(SyntaxNode node)
    {
      ELogger.Log(ELogger.Level.information, "Syncing node " + node.ToLog());

      var document = Solution.GetDocument(node.SyntaxTree);
      ELogger.Log(ELogger.Level.information, "Syncing document '" + document?.Name + "'");

      // A null document means the tree came from an edit such as ReplaceNode and is not in the
      // solution yet.
      if(document == null)
      {
        var path = node.SyntaxTree.FilePath;
        // The path is recorded before the swap because this node object won't exist in the
        // document's new tree.
        var syntaxPath = new SyntaxPath(node);
        var root = node.SyntaxTree.GetRootAsync().Result;
        var nextSolution = Solution.WithDocumentSyntaxRoot(documentId, root);
        ELogger.Log(ELogger.Level.information, 
                    $"Syncing solution with '{syntaxPath?.ToString()}' '{root?.GetText().Length}' '{nextSolution?.ToString()}'");

        // The reduction runs only when some node carries the Simplifier annotation, and never on
        // the Mono runtime; the reduced root is put onto Solution again, not onto nextSolution.
        if(root.GetAnnotatedNodesAndTokens(Simplifier.Annotation).Any() && !Enchanter.IsMonoRuntime)
        {
          var reducedDocument = Simplifier.ReduceAsync(nextSolution.GetDocument(documentId)).Result;
          nextSolution = Solution.WithDocumentSyntaxRoot(documentId, reducedDocument.GetSyntaxRootAsync().Result);
          ELogger.Log(ELogger.Level.notice, "Syncing with simplifier '" + reducedDocument?.Name + "' '" + nextSolution?.ToString() + "'");
        }

        ELogger.Log(ELogger.Level.information, $"Syncing with immediately '{isUpdatingWorkspaceImmediately}'");

        if(isUpdatingWorkspaceImmediately)
        {
          // isSameWorkspace is true when nextSolution already belongs to this workspace; when false
          // it only leads to a critical log, and the apply is still attempted.
          var isSameWorkspace = nextSolution.Workspace == workspace;
          var canApply = workspace.CanApplyChange(ApplyChangesKind.ChangeDocument);
          var success = workspace.TryApplyChanges(nextSolution);

          // A failed apply marks the run as failed, but the method carries on and resolves the
          // node against whatever Solution now holds.
          if(!success)
          {
            IsSuccessfull = false;
          }

          if(!isSameWorkspace)
          {
            ELogger.Log(ELogger.Level.critical, "Syncing not original workspace '" + nextSolution?.ToString() + "'");
          }
          if(!canApply)
          {
            ELogger.Log(ELogger.Level.critical, "Syncing can apply false for '" + nextSolution?.ToString() + "'");
          }
          if(!success)
          {
            ELogger.Log(ELogger.Level.critical, "Syncing try apply failed for '" + nextSolution?.ToString() + "'");
          } else
          {
            ELogger.Log(ELogger.Level.notice, "Syncing try applied for '" + nextSolution?.ToString() + "'");
          }
        } else
        {
          _solution = nextSolution;
        }

        // Reading through Solution picks up either the workspace's solution after the apply or the
        // _solution set in the deferred branch.
        document = Solution.GetDocument(documentId);
        var returned = document.GetSyntaxRootAsync().Result;
        ELogger.Log(ELogger.Level.notice,
                    $"Syncing resolve '{returned?.GetText().Length}' '{document?.Name}'");

        // If the path no longer resolves, the run is marked as failed and the unsynced node is
        // returned.
        if(syntaxPath.TryResolve<SyntaxNode>(returned, out var syncedNode))
        {
          ELogger.Log(ELogger.Level.notice, "Synced with resolve " + syncedNode.ToLog());
          return syncedNode;
        }
        {
          IsSuccessfull = false;
          ELogger.Log(ELogger.Level.critical, "Synced with fail '" + syntaxPath?.ToString() + "', " + returned.ToLog());

          return node;
        }
      } else
      {
        ELogger.Log(ELogger.Level.notice, "Synced with skip " + node.ToLog());
      }
      return node;
    }

    /// <summary>
    /// Callers must go on with the returned node, because after a sync it is a different instance
    /// from the one passed in.
    /// </summary>
    internal SyntaxNode Update(SyntaxNode node, DocumentId documentId)
    {
      ELogger.Log(ELogger.Level.information,
                  $"Updating node {node.ToLog()} in '{documentId?.Id}'");
      this.documentId = documentId;

      node = SyncSyntaxToWorkspace(node);
      this.node = node;

      // Every cached helper was built for the previous node or tree, so all are dropped and
      // rebuilt on next access.
      cachedSemanticModel = null;
      cachedSyntaxEditor = null;
      cachedSyntaxGenerator = null;
      cachedWatchedType = null;

      ELogger.Log(ELogger.Level.notice,
                  $"Updated node {this.node.ToLog()} in '{this.documentId?.Id}'");

      return node;
    }

    internal Workspace Workspace
    {
      get
      {
        return workspace;
      }
    }

    /// <summary>
    /// In deferred mode this stays null until SetSolution or a sync assigns _solution.
    /// </summary>
    internal Solution Solution
    {
      get
      {
        if(!isUpdatingWorkspaceImmediately)
        {
          return _solution;
        }
        return workspace.CurrentSolution;
      }
    }

    internal SyntaxGenerator SyntaxGenerator
    {
      get
      {
        // The editor is created over the current node and kept together with its generator; Update
        // clears both.
        if(cachedSyntaxGenerator == null)
        {
          cachedSyntaxEditor = new SyntaxEditor(node, workspace);
          cachedSyntaxGenerator = cachedSyntaxEditor.Generator;
        }
        return cachedSyntaxGenerator;
      }
    }

    internal void SetWatchedType(string name)
    {
      watchedTypeName = name;
      cachedWatchedType = null;
      ELogger.Log(ELogger.Level.information, "Watched type set '" + name + "'");
    }

    internal INamedTypeSymbol WatchedType
    {
      get
      {
        // Without a name set through SetWatchedType, the property returns null.
        if(watchedTypeName == null)
        {
          ELogger.Log(ELogger.Level.critical, "Watched type name null");
          return null;
        }
        if(cachedWatchedType == null)
        {
          ELogger.Log(ELogger.Level.information, "Watched type updating with '" + watchedTypeName + "'");
          ELogger.Log(ELogger.Level.notice, "Watched type updated with '" + watchedTypeName + "' to '" + cachedWatchedType?.Name + "'");
        }
        return cachedWatchedType;
      }
    }

    internal SemanticModel SemanticModel
    {
      get
      {
        // The node's tree is looked up in Solution, so this relies on Update having synced the
        // node first; the call blocks on the async result.
        if(cachedSemanticModel == null)
        {
          ELogger.Log(ELogger.Level.information, "Semantic model updating with " + node.ToLog());
          var currentDocument = Solution.GetDocument(node.SyntaxTree);
          cachedSemanticModel = currentDocument.GetSemanticModelAsync().Result;
          ELogger.Log(ELogger.Level.information,
                      $"Semantic model updated with '{currentDocument?.Id}'");
        }
        return cachedSemanticModel;
      }
    }

    /// <summary>
    /// Swaps node for newNode in the whole tree and returns newNode's copy in the new tree, which
    /// is not in the solution until it is passed to Update. The fresh annotation is how that copy
    /// is found after the root is rebuilt, and Single holds because the annotation is new. When
    /// both references are equal, node is returned as it is.
    /// </summary>
    internal SyntaxNode ReplaceNode(SyntaxNode node, SyntaxNode newNode)
    {
      if(node != newNode)
      {
        ELogger.Log(ELogger.Level.information, "Replacing node " + node.ToLog() + " with " + newNode.ToLog());
        var annotation = new SyntaxAnnotation();
        newNode = newNode.WithAdditionalAnnotations(annotation);
        SyntaxNode newNodeDown = node.SyntaxTree.GetRootAsync().Result.ReplaceNode(node, newNode)
                                                .GetAnnotatedNodes(annotation).Single();
        ELogger.Log(ELogger.Level.notice, "Replaced node " + newNodeDown.ToLog());
        return newNodeDown;
      }
      return node;
    }

    /// <summary>
    /// oldNode must lie inside curNode. It is replaced with newNode carrying oldNode's trivia, so
    /// the surrounding whitespace and comments are kept. The rebuilt curNode is then swapped into
    /// its tree and its new copy is returned.
    /// </summary>
    internal SyntaxNode ReplaceNode(SyntaxNode oldNode, SyntaxNode newNode, SyntaxNode curNode)
    {
      if(oldNode != newNode)
      {
        var replaced = curNode.ReplaceNode(oldNode, newNode.WithTriviaFrom(oldNode));
        return ReplaceNode(curNode, replaced);
      }
      return curNode;
    }

    internal UniqueNameGenerator UniqueNameGenerator
    {
      get
      {
        // The models are compared by reference, so any new semantic model after an Update causes a
        // fresh generator to be built.
        if(cachedNameGenerator == null ||
          cachedNameGenerator.SemanticModel != SemanticModel)
        {
          cachedNameGenerator = new UniqueNameGenerator(SemanticModel);
        }
        return cachedNameGenerator;
      }
    }
  }
}
