/*
 * Rewrites C# syntax so that calls to UnityEngine.Input.GetKey, GetKeyDown and GetKeyUp whose
 * single argument resolves to a key with a virtual button become GetButton, GetButtonDown or
 * GetButtonUp with that button's name as a string literal. The argument is resolved through the
 * semantic model: a string literal, a KeyCode member, or a constant string or int, each looked up
 * through the manager given to the constructor. Because children are visited first, a later pass
 * over binary expressions sees already rewritten calls and collapses an || whose two sides are the
 * same button call with the same literal, as happens when two keys map to one button. Each visited
 * node is passed through the helper with DocumentId before its semantic model is queried.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalreTec.CodeEnchanter.Core
{
    public class AutoInputManager : CSharpSyntaxRewriter, IEnchanter
    {
        /// <summary>
        /// Supplies the SemanticModel and Solution used by every semantic check below.
        /// </summary>
        private SyntaxRewriterHelper helper;
        private IUnityInputManager unityInputManager;

        public string Name => "Auto Input Manager";

        public string Tooltip => "Converts input keys to virtual buttons";

        public int EnchantmentCount { get; set; }
        public DocumentId DocumentId { get; set; }

        private SemanticModel SemanticModel => helper.SemanticModel;

        public Solution Solution
        {
            get => helper.Solution;
            set => helper.SetSolution(value);
        }


        public AutoInputManager(Workspace workspace,IManager manager)
        {
            helper = new SyntaxRewriterHelper(workspace, true);
            // Throws InvalidCastException when the manager does not implement IUnityInputManager.
            unityInputManager = (IUnityInputManager)manager;
        }

        public override SyntaxNode VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // The base call rewrites nested invocations first, so arguments are already converted
            // before this node is checked.
            var visited = (InvocationExpressionSyntax)base.VisitInvocationExpression(node);

            // A node returned with no parent is a rewritten copy rather than the original tree
            // node, so it is handed to the helper together with the original.
            if (visited.Parent == null)
            {
                visited = (InvocationExpressionSyntax)helper.ReplaceNode(node, visited);
            }

            node = visited;
            node = (InvocationExpressionSyntax)helper.Update(node, DocumentId);

            string virtualButton = null;
            var memberAccess = node.Expression as MemberAccessExpressionSyntax;
            if (memberAccess != null)
            {
                var methodName = memberAccess.Name.Identifier.Text;
                if (methodName == "GetKey" || methodName == "GetKeyDown" || methodName == "GetKeyUp")
                {
                    // The text filter admits only the written forms Input and UnityEngine.Input;
                    // any other spelling of the receiver is left as it is.
                    if (memberAccess.Expression is ExpressionSyntax receiver &&
                        (receiver.ToString() == "Input" || receiver.ToString() == "UnityEngine.Input"))
                    {
                        // Excludes a user type that is also named Input.
                        if (SemanticModel.GetTypeInfo(receiver).Type.IsTypeCheck("UnityEngine", "Input"))
                        {
                            // Only the one-argument overloads are handled.
                            if (node.ArgumentList.Arguments.Count == 1)
                            {
                                var argument = node.ArgumentList.Arguments[0].Expression;
                                if (argument is LiteralExpressionSyntax literalArgument)
                                {
                                    if (literalArgument.Token.Kind() == SyntaxKind.StringLiteralToken)
                                    {
                                        // Token.Text still holds the quotes, for example
                                        // "\"Jump\"", which CheckStringArgument strips.
                                        string text = literalArgument.Token.Text;
                                        virtualButton = CheckStringArgument(text);
                                    }
                                }
                                else if (argument is MemberAccessExpressionSyntax memberArgument)
                                {
                                    if (memberArgument.Expression is IdentifierNameSyntax enumName)
                                    {
                                        // The name test is a cheap filter; the type check below
                                        // confirms the member really is a UnityEngine.KeyCode
                                        // value.
                                        if (enumName.Identifier.Text.Contains("KeyCode"))
                                        {
                                            if (SemanticModel.GetTypeInfo(argument).Type.IsTypeCheck("UnityEngine", "KeyCode"))
                                            {
                                                string keyname = memberArgument.Name.Identifier.Text;
                                                // The member name is passed as written, so
                                                // KeyCode.Space is looked up as "Space".
                                                virtualButton = unityInputManager.GetVirtualButtonWithKeycode(keyname);
                                            }                                           
                                        }
                                    }

                                    // When the member is not a KeyCode or the key has no button,
                                    // it may still be a constant field holding a string or int.
                                    if (virtualButton == null)
                                    {
                                        CheckConstants(ref virtualButton, memberArgument);
                                    }
                                }
                                else if (argument is IdentifierNameSyntax identifierArgument)
                                {
                                    // A bare identifier can only be resolved if it is a
                                    // compile-time constant.
                                    CheckConstants(ref virtualButton, identifierArgument);
                                }
                            }
                        }
                    }
                }
            }

            // memberAccess is non-null here, because virtualButton is only set inside the
            // member-access branch.
            if (virtualButton != null)
            {
                string updateName = memberAccess.Name.Identifier.Text;
                if (updateName == "GetKey")
                {
                    updateName = "GetButton";
                }
                else if (updateName == "GetKeyDown")
                {
                    updateName = "GetButtonDown";
                }
                else if (updateName == "GetKeyUp")
                {
                    updateName = "GetButtonUp";
                }
                // Copying trivia from the old name keeps the surrounding whitespace and comments.
                var identifierName = SyntaxFactory.IdentifierName(updateName).WithTriviaFrom(memberAccess.Name);
                memberAccess = memberAccess.WithName(identifierName);
                node = node.WithExpression(memberAccess);

                // Change arguments list
                var literal = SyntaxFactory.LiteralExpression
                    (SyntaxKind.StringLiteralExpression,
                    SyntaxFactory.Literal(virtualButton)).WithTriviaFrom(node.ArgumentList.Arguments[0]);
                // WithExpression keeps the argument's other parts and only swaps the value for the
                // button name.
                var argument = node.ArgumentList.Arguments[0].WithExpression(literal);
                var argList = SyntaxFactory.ArgumentList
                    (SyntaxFactory.SeparatedList<ArgumentSyntax>(
                        new List<ArgumentSyntax> { argument })).WithTriviaFrom(node.ArgumentList);
                node = node.WithArgumentList(argList);


                // Counts rewritten calls only; collapsed || expressions do not add to it.
                EnchantmentCount++;
            }

            return node;
        }

        /// <summary>
        /// virtualButton stays untouched when the expression has no constant value or the constant
        /// is neither string nor int; a string constant with no mapping sets it to whatever the
        /// manager returns.
        /// </summary>
        private void CheckConstants(ref string virtualButton, ExpressionSyntax expression)
        {
            var constant = SemanticModel.GetConstantValue(expression);
            if (constant.HasValue)
            {
                if (constant.Value is string)
                {
                    string text = constant.Value as string;
                    virtualButton = CheckStringArgument(text);
                }
                else if (constant.Value is int val)
                {
                    // Reverse lookup from an int to the KeyCode field with that value: 32 picks
                    // the first returned constant field equal to 32, and its name is then mapped
                    // like a KeyCode member.
                    var keycode = SemanticModel.Compilation
                        .GetTypeByMetadataName("UnityEngine.KeyCode")
                        .GetMembers()
                        .OfType<IFieldSymbol>()
                        .Where(f =>
                        {
                            return f.IsConst && 
                                    f.ConstantValue is int && 
                                    (int)f.ConstantValue == val;
                        })
                        .FirstOrDefault()
                        .Name;
                    virtualButton = unityInputManager.GetVirtualButtonWithKeycode(keycode);
                }

            }
        }

        private string CheckStringArgument(string text)
        {
            // Removes every double quote, turning "\"Fire1\"" into "Fire1" before the name lookup.
            text = text.Replace("\"", "");
            return unityInputManager.GetVirtualButtonWithName(text);
        }


        public override SyntaxNode VisitBinaryExpression(BinaryExpressionSyntax node)
        {
            // Visiting children first means both operands have already gone through
            // VisitInvocationExpression.
            var visited = (BinaryExpressionSyntax)base.VisitBinaryExpression(node);


            if (visited.Parent == null)
            {
                visited = (BinaryExpressionSyntax)helper.ReplaceNode(node, visited);
            }

            node = visited;
            node = (BinaryExpressionSyntax)helper.Update(node, DocumentId);

            // Only the logical || operator is collapsed; other operators are returned unchanged.
            if (node.OperatorToken.Kind() == SyntaxKind.BarBarToken)
            {
                if (IsInputButtonMethod(node.Left, out var expr1, out var code1))
                {
                    if (IsInputButtonMethod(node.Right, out var expr2, out var code2))
                    {
                        // The codes hold both the method name and the literal, so
                        // GetButton("Jump") || GetButtonDown("Jump") is kept, while
                        // GetButton("Jump") || GetButton("Jump") becomes one call.
                        if(code1 == code2)
                        {
                            // The left call is kept, with its own leading trivia and the right
                            // operand's trailing trivia, so the text after the expression is
                            // preserved.
                            var newExpr = expr1.WithoutTrivia().WithLeadingTrivia(expr1.GetLeadingTrivia()).WithTrailingTrivia(expr2.GetTrailingTrivia());
                            var final = helper.ReplaceNode(node, newExpr);
                            final = helper.Update(final, DocumentId);
                            // Returns the replacement directly, so the rest of this method is
                            // skipped.
                            return final;
                        }                        
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// Produces a key such as GetButton;"Jump", where the literal keeps its quotes, so two
        /// calls compare equal only when the method and the written literal match.
        /// </summary>
        private bool IsInputButtonMethodAux(InvocationExpressionSyntax node, out string code)
        {
            if (node.Expression is MemberAccessExpressionSyntax memberAccess)
            {
                var methodName = memberAccess.Name.Identifier.Text;
                if (methodName == "GetButton" || methodName == "GetButtonDown" || methodName == "GetButtonUp")
                {
                    if (memberAccess.Expression is ExpressionSyntax receiver &&
                        (receiver.ToString() == "Input" || receiver.ToString() == "UnityEngine.Input"))
                    {
                        if (SemanticModel.GetTypeInfo(receiver).Type.IsTypeCheck("UnityEngine", "Input"))
                        {
                            if (node.ArgumentList.Arguments.Count == 1)
                            {
                                // Only string literals give a key; a button name held in a
                                // variable or constant is not compared.
                                if (node.ArgumentList.Arguments[0].Expression is LiteralExpressionSyntax literal &&
                                    literal.Token.Kind() == SyntaxKind.StringLiteralToken)
                                {
                                    string virtualButton = literal.Token.Text;
                                    code = methodName + ";" + virtualButton;                                    
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            code = null;
            return false;
        }

        /// <summary>
        /// Accepts an invocation or any depth of parentheses around one, returning the inner
        /// invocation through expression.
        /// </summary>
        private bool IsInputButtonMethod(SyntaxNode node, out InvocationExpressionSyntax expression, out string code)
        {
            expression = node as InvocationExpressionSyntax;
            if (expression != null)
            {
                return IsInputButtonMethodAux(expression, out code);
            }
            else if (node is ParenthesizedExpressionSyntax parenthesized)
            {
                return IsInputButtonMethod(parenthesized.Expression,out expression, out code);
            }

            // Any other node, such as a negation or a field access, is not a button call.
            code = null;
            expression = null;
            return false;
        }

    }
}
