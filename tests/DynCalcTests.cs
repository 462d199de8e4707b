/*
 * Checks the integer expression evaluator end to end by sending each text through postfix
 * conversion, tree building and evaluation.
 */
using System;
using DynCalc;
using Xunit;

namespace Tests
{
	public class DynCalcTests
	{
		static int Calculate(string text)
		{
			return Program.Execute(Program.ToTree(Expression.InfixToPostfix(text)));
		}

		/// <summary>
		/// Equal precedence groups to the left: "20-6/2%2" is 20-((6/2)%2) = 20-1 = 19.
		/// </summary>
		[Theory]
		[InlineData("2+3*4", 14)]
		[InlineData("20-6/2%2", 19)]
		[InlineData("10-4-3", 3)]
		[InlineData("64/4/2", 8)]
		[InlineData("(2+3)*(10-6)", 20)]
		[InlineData(" ( 7 % ( 2 + 3 ) ) * 3 ", 6)]
		public void PrecedenceOrderAndParentheses(string text, int value)
		{
			Assert.Equal(value, Calculate(text));
		}

		/// <summary>
		/// In "4--1" the second '-' comes where an operand is due, so it signs the 1: 4-(-1) = 5.
		/// </summary>
		[Theory]
		[InlineData("-1", -1)]
		[InlineData("2*-1", -2)]
		[InlineData("(-3)-2", -5)]
		[InlineData("4--1", 5)]
		public void MinusWhereAnOperandIsDueIsTheSign(string text, int value)
		{
			Assert.Equal(value, Calculate(text));
		}

		[Theory]
		[InlineData("")]
		[InlineData("2+")]
		[InlineData("*2")]
		[InlineData("(2+3")]
		[InlineData("2+3)")]
		[InlineData("2 3")]
		[InlineData("()")]
		[InlineData("2+x")]
		public void MalformedTextThrows(string text)
		{
			Assert.Throws<FormatException>(() => Calculate(text));
		}
	}
}
