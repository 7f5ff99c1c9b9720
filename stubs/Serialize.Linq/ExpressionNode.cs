// Stand-in for the Serialize.Linq package, which no registry here serves: only the members
// that Telrovik.Rundungen calls. A node keeps the expression it was made from.
using System.Linq.Expressions;
using Serialize.Linq.Nodes;

namespace Serialize.Linq.Nodes
{
    public class ExpressionNode
    {
        public ExpressionNode(Expression expression)
        {
            Expression = expression;
        }

        public Expression Expression { get; }
    }
}

namespace Serialize.Linq.Extensions
{
    public static class ExpressionExtensions
    {
        /// <summary>
        /// Keeps the expression as it is; Serialize.Linq converts it into a node tree.
        /// </summary>
        public static ExpressionNode ToExpressionNode(this Expression expression) => new ExpressionNode(expression);
    }
}
