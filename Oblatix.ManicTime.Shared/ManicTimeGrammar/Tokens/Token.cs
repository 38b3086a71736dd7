/*
 * Splits filter text into tokens. Parentheses stand alone, and double quotes enclose a term taken
 * verbatim, spaces included. Any other run of characters up to whitespace, a parenthesis or a
 * quote is a word. The words and, or and not in any case become operators; quoting them keeps them
 * as terms.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.Tokens;

public enum TokenType
{
	Term,
	OpenParenthesis,
	CloseParenthesis,
	And,
	Or,
	Not,
}

public sealed record Token(TokenType Type, string Text)
{
	public static List<Token> Tokenize(string filter)
	{
		var tokens = new List<Token>();
		for (var i = 0; i < filter.Length;)
		{
			var c = filter[i];
			if (char.IsWhiteSpace(c))
			{
				i++;
			}
			else if (c is '(' or ')')
			{
				tokens.Add(new Token(c == '(' ? TokenType.OpenParenthesis : TokenType.CloseParenthesis, c.ToString()));
				i++;
			}
			else if (c == '"')
			{
				// Quotes neither nest nor escape: the term ends at the next quote, and "" yields
				// an empty term.
				var end = filter.IndexOf('"', i + 1);
				if (end < 0)
				{
					throw new ValidationException("The filter has a quote that is not closed.");
				}

				tokens.Add(new Token(TokenType.Term, filter.Substring(i + 1, end - i - 1)));
				i = end + 1;
			}
			else
			{
				var word = new StringBuilder();
				for (; i < filter.Length && !char.IsWhiteSpace(filter[i]) && filter[i] is not ('(' or ')' or '"'); i++)
				{
					word.Append(filter[i]);
				}

				var text = word.ToString();
				tokens.Add(new Token(text.ToLowerInvariant() switch
				{
					"and" => TokenType.And,
					"or" => TokenType.Or,
					"not" => TokenType.Not,
					_ => TokenType.Term,
				}, text));
			}
		}

		return tokens;
	}
}
