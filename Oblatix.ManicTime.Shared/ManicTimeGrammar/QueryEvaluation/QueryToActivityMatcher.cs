/*
 * Parses the filter once at construction and tests each activity against the tree. A term matches
 * when it is a substring, ignoring case, of the tag combination or of the notes; null notes do not
 * match.
 */
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

public class QueryToActivityMatcher
{
	private readonly QueryNode _query;

	public QueryToActivityMatcher(MTGrammarWrapper grammar, string filter)
	{
		_query = grammar.Parse(filter);
	}

	public bool IsSatisfiedBy(TimeSheetActivity activity) => IsSatisfiedBy(_query, activity);

	/// <summary>
	/// An unknown node kind, such as a new QueryNode subtype, throws instead of being treated as a
	/// match or a miss.
	/// </summary>
	private static bool IsSatisfiedBy(QueryNode node, TimeSheetActivity activity) => node switch
	{
		TermNode term => activity.TagCombination.Contains(term.Text, StringComparison.OrdinalIgnoreCase)
			|| activity.Notes?.Contains(term.Text, StringComparison.OrdinalIgnoreCase) == true,
		NotNode not => !IsSatisfiedBy(not.Operand, activity),
		AndNode and => IsSatisfiedBy(and.Left, activity) && IsSatisfiedBy(and.Right, activity),
		OrNode or => IsSatisfiedBy(or.Left, activity) || IsSatisfiedBy(or.Right, activity),
		_ => throw new ArgumentOutOfRangeException(nameof(node)),
	};
}
