using System;
using System.Collections.Generic;

namespace DynCalc
{
	/// <summary>
	/// One token of an expression: an operator (+ - * / %) or an integer value.
	/// </summary>
	public class MathOpOrVal
	{
		public bool IsOperator;
		public char Operator;
		public int Value;

		public MathOpOrVal(char op)
		{
			IsOperator = true;
			Operator = op;
		}

		public MathOpOrVal(int value)
		{
			Value = value;
		}
	}

	/// <summary>
	/// A node of the expression tree: an operator with its two operands, or a value.
	/// </summary>
	public class TreeNode
	{
		public MathOpOrVal Item;
		public TreeNode Left;
		public TreeNode Right;

		public TreeNode(MathOpOrVal item)
		{
			Item = item;
		}
	}

	public static class Expression
	{
		static int Precedence(char op)
		{
			return (op == '+' || op == '-') ? 1 : 2;
		}

		/// <summary>
		/// Turns integer infix text into postfix order: * / % before + -, left to right,
		/// parentheses first. A '-' where an operand is due is the sign of the number after it.
		/// </summary>
		public static Queue<MathOpOrVal> InfixToPostfix(string text)
		{
			Queue<MathOpOrVal> output = new Queue<MathOpOrVal>();
			Stack<char> ops = new Stack<char>();
			bool operandDue = true;
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if (c == ' ')
				{
					i++;
				}
				else if (operandDue && (char.IsDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1]))))
				{
					int start = i++;
					while (i < text.Length && char.IsDigit(text[i]))
						i++;
					output.Enqueue(new MathOpOrVal(int.Parse(text.Substring(start, i - start))));
					operandDue = false;
				}
				else if (operandDue && c == '(')
				{
					ops.Push(c);
					i++;
				}
				else if (!operandDue && c == ')')
				{
					while (ops.Count > 0 && ops.Peek() != '(')
						output.Enqueue(new MathOpOrVal(ops.Pop()));
					if (ops.Count == 0)
						throw new FormatException("Unmatched ')' in expression: " + text);
					ops.Pop();
					i++;
				}
				else if (!operandDue && "+-*/%".IndexOf(c) >= 0)
				{
					while (ops.Count > 0 && ops.Peek() != '(' && Precedence(ops.Peek()) >= Precedence(c))
						output.Enqueue(new MathOpOrVal(ops.Pop()));
					ops.Push(c);
					operandDue = true;
					i++;
				}
				else
				{
					throw new FormatException("Unexpected '" + c + "' at " + i + " in expression: " + text);
				}
			}
			if (operandDue)
				throw new FormatException("Incomplete expression: " + text);
			while (ops.Count > 0)
			{
				char op = ops.Pop();
				if (op == '(')
					throw new FormatException("Unmatched '(' in expression: " + text);
				output.Enqueue(new MathOpOrVal(op));
			}
			return output;
		}
	}

	public static class Program
	{
		/// <summary>
		/// Builds the expression tree of a postfix queue.
		/// </summary>
		public static TreeNode ToTree(Queue<MathOpOrVal> postfix)
		{
			Stack<TreeNode> nodes = new Stack<TreeNode>();
			foreach (MathOpOrVal item in postfix)
			{
				TreeNode node = new TreeNode(item);
				if (item.IsOperator)
				{
					if (nodes.Count < 2)
						throw new FormatException("Operator '" + item.Operator + "' lacks an operand");
					node.Right = nodes.Pop();
					node.Left = nodes.Pop();
				}
				nodes.Push(node);
			}
			if (nodes.Count != 1)
				throw new FormatException("Expression does not reduce to one value");
			return nodes.Pop();
		}

		public static int Execute(TreeNode node)
		{
			if (!node.Item.IsOperator)
				return node.Item.Value;
			int left = Execute(node.Left);
			int right = Execute(node.Right);
			switch (node.Item.Operator)
			{
				case '+': return left + right;
				case '-': return left - right;
				case '*': return left * right;
				case '/': return left / right;
				default: return left % right;
			}
		}
	}
}
