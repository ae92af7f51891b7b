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
            unityInputManager = (IUnityInputManager)manager;
        }

        public override SyntaxNode VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            var n1 = (InvocationExpressionSyntax)base.VisitInvocationExpression(node);

            if (n1.Parent == null)
            {
                n1 = (InvocationExpressionSyntax)helper.ReplaceNode(node, n1);
            }

            node = n1;
            node = (InvocationExpressionSyntax)helper.Update(node, DocumentId);

            string virtualButton = null;
            var memberAccess = node.Expression as MemberAccessExpressionSyntax;
            if (memberAccess != null)
            {
                var name1 = memberAccess.Name.Identifier.Text;
                if (name1 == "GetKey" || name1 == "GetKeyDown" || name1 == "GetKeyUp")
                {
                    if (memberAccess.Expression is ExpressionSyntax i1 &&
                        (i1.ToString() == "Input" || i1.ToString() == "UnityEngine.Input"))
                    {
                        if (SemanticModel.GetTypeInfo(i1).Type.IsTypeCheck("UnityEngine", "Input"))
                        {
                            if (node.ArgumentList.Arguments.Count == 1)
                            {
                                var argument = node.ArgumentList.Arguments[0].Expression;
                                if (argument is LiteralExpressionSyntax l1)
                                {
                                    if (l1.Token.Kind() == SyntaxKind.StringLiteralToken)
                                    {
                                        string text1 = l1.Token.Text;
                                        virtualButton = CheckStringArgument(text1);
                                    }
                                }
                                else if (argument is MemberAccessExpressionSyntax m1)
                                {
                                    if (m1.Expression is IdentifierNameSyntax i2)
                                    {
                                        if (i2.Identifier.Text.Contains("KeyCode"))
                                        {
                                            if (SemanticModel.GetTypeInfo(argument).Type.IsTypeCheck("UnityEngine", "KeyCode"))
                                            {
                                                string keyname = m1.Name.Identifier.Text;
                                                virtualButton = unityInputManager.GetVirtualButtonWithKeycode(keyname);
                                            }                                           
                                        }
                                    }

                                    if (virtualButton == null)
                                    {
                                        CheckConstants(ref virtualButton, m1);
                                    }
                                }
                                else if (argument is IdentifierNameSyntax i2)
                                {
                                    CheckConstants(ref virtualButton, i2);
                                }
                            }
                        }
                    }
                }
            }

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
                var identifierName = SyntaxFactory.IdentifierName(updateName).WithTriviaFrom(memberAccess.Name);
                memberAccess = memberAccess.WithName(identifierName);
                node = node.WithExpression(memberAccess);

                // Change arguments list
                var literal = SyntaxFactory.LiteralExpression
                    (SyntaxKind.StringLiteralExpression,
                    SyntaxFactory.Literal(virtualButton)).WithTriviaFrom(node.ArgumentList.Arguments[0]);
                var argument = node.ArgumentList.Arguments[0].WithExpression(literal);
                var argList = SyntaxFactory.ArgumentList
                    (SyntaxFactory.SeparatedList<ArgumentSyntax>(
                        new List<ArgumentSyntax> { argument })).WithTriviaFrom(node.ArgumentList);
                node = node.WithArgumentList(argList);


                EnchantmentCount++;
            }

            return node;
        }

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
            text = text.Replace("\"", "");
            return unityInputManager.GetVirtualButtonWithName(text);
        }


        public override SyntaxNode VisitBinaryExpression(BinaryExpressionSyntax node)
        {
            var n1 = (BinaryExpressionSyntax)base.VisitBinaryExpression(node);


            if (n1.Parent == null)
            {
                n1 = (BinaryExpressionSyntax)helper.ReplaceNode(node, n1);
            }

            node = n1;
            node = (BinaryExpressionSyntax)helper.Update(node, DocumentId);

            if (node.OperatorToken.Kind() == SyntaxKind.BarBarToken)
            {
                if (IsInputButtonMethod(node.Left, out var expr1, out var code1))
                {
                    if (IsInputButtonMethod(node.Right, out var expr2, out var code2))
                    {
                        if(code1 == code2)
                        {
                            var newExpr = expr1.WithoutTrivia().WithLeadingTrivia(expr1.GetLeadingTrivia()).WithTrailingTrivia(expr2.GetTrailingTrivia());
                            var final = helper.ReplaceNode(node, newExpr);
                            final = helper.Update(final, DocumentId);
                            return final;
                        }                        
                    }
                }
            }
            return node;
        }

        private bool IsInputButtonMethodAux(InvocationExpressionSyntax node, out string code)
        {
            if (node.Expression is MemberAccessExpressionSyntax memberAccess)
            {
                var name1 = memberAccess.Name.Identifier.Text;
                if (name1 == "GetButton" || name1 == "GetButtonDown" || name1 == "GetButtonUp")
                {
                    if (memberAccess.Expression is ExpressionSyntax i1 &&
                        (i1.ToString() == "Input" || i1.ToString() == "UnityEngine.Input"))
                    {
                        if (SemanticModel.GetTypeInfo(i1).Type.IsTypeCheck("UnityEngine", "Input"))
                        {
                            if (node.ArgumentList.Arguments.Count == 1)
                            {
                                if (node.ArgumentList.Arguments[0].Expression is LiteralExpressionSyntax l1 &&
                                    l1.Token.Kind() == SyntaxKind.StringLiteralToken)
                                {
                                    string virtualButton1 = l1.Token.Text;
                                    code = name1 + ";" + virtualButton1;                                    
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

        private bool IsInputButtonMethod(SyntaxNode node, out InvocationExpressionSyntax expression, out string code)
        {
            expression = node as InvocationExpressionSyntax;
            if (expression != null)
            {
                return IsInputButtonMethodAux(expression, out code);
            }
            else if (node is ParenthesizedExpressionSyntax p1)
            {
                return IsInputButtonMethod(p1.Expression,out expression, out code);
            }

            code = null;
            expression = null;
            return false;
        }

    }
}
