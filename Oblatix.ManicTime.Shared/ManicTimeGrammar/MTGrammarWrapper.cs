/*
 * Parses filter text by recursive descent into a tree of terms joined by NOT, AND and OR. OR binds
 * loosest, then AND, then NOT, and parentheses group. Parse fails unless every token is consumed,
 * so a stray closing parenthesis is rejected. An empty filter fails as ending too soon.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.Tokens;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar;

public abstract record QueryNode;

public sealed record TermNode(string Text) : QueryNode;

public sealed record NotNode(QueryNode Operand) : QueryNode;

public sealed record AndNode(QueryNode Left, QueryNode Right) : QueryNode;

public sealed record OrNode(QueryNode Left, QueryNode Right) : QueryNode;

public class MTGrammarWrapper
{
	public QueryNode Parse(string filter)
	{
		var parser = new Parser(Token.Tokenize(filter ?? ""));
		var node = parser.ParseOr();
		if (!parser.AtEnd)
		{
			throw new ValidationException("The filter does not parse.");
		}

		return node;
	}

	private class Parser
	{
		private readonly List<Token> _tokens;
		private int _position;

		public Parser(List<Token> tokens)
		{
			_tokens = tokens;
		}

		public bool AtEnd => _position == _tokens.Count;

		private TokenType? Next => AtEnd ? null : _tokens[_position].Type;

		public QueryNode ParseOr()
		{
			var node = ParseAnd();
			while (Next == TokenType.Or)
			{
				_position++;
				node = new OrNode(node, ParseAnd());
			}

			return node;
		}

		private QueryNode ParseAnd()
		{
			var node = ParseNot();
			// A term, NOT or opening parenthesis directly after an operand starts an implied AND,
			// so "a b or c" parses as (a AND b) OR c.
			while (Next is TokenType.And or TokenType.Term or TokenType.Not or TokenType.OpenParenthesis)
			{
				if (Next == TokenType.And)
				{
					_position++;
				}

				node = new AndNode(node, ParseNot());
			}

			return node;
		}

		private QueryNode ParseNot()
		{
			if (Next == TokenType.Not)
			{
				_position++;
				// Recursion lets NOT stack, so "not not a" nests two NotNodes.
				return new NotNode(ParseNot());
			}

			if (Next == TokenType.OpenParenthesis)
			{
				_position++;
				var node = ParseOr();
				if (Next != TokenType.CloseParenthesis)
				{
					throw new ValidationException("The filter has a parenthesis that is not closed.");
				}

				_position++;
				return node;
			}

			if (Next != TokenType.Term)
			{
				throw new ValidationException(AtEnd ? "The filter ends too soon." : $"The filter has '{_tokens[_position].Text}' where a term belongs.");
			}

			return new TermNode(_tokens[_position++].Text);
		}
	}
}
