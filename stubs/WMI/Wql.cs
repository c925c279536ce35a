// Stand-in for the WMI service's WQL (see WMI.csproj): SELECT * or a property list FROM a class,
// an optional WITHIN seconds, and an optional WHERE of comparisons (=, <>, !=, <, >, <=, >=) of a
// property with a quoted string (\\ stands for \) or a number, or Property ISA 'Class', joined by
// AND and OR. A property may be read through an embedded object, as TargetInstance.Name. Numbers
// compare as numbers, the rest as text ignoring case.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management
{
	internal class Wql
	{
		private static readonly Regex Token = new Regex(@"\s*(?:(?<text>'(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*"")|(?<number>-?\d+(?:\.\d+)?)|(?<word>[A-Za-z_][\w.]*)|(?<symbol><>|!=|<=|>=|[=<>*,]))");

		private class Comparison
		{
			internal string Property;
			internal string Operator;
			internal string Value;
			internal bool IsNumber;
		}

		private readonly List<string> tokens = new List<string>();
		private int next = 0;
		// The WHERE: any of these lists holds when all its comparisons do.
		private readonly List<List<Comparison>> where = new List<List<Comparison>>();

		internal string ClassName { get; private set; }

		// The property list, or null for *.
		internal List<string> Selected { get; private set; }

		internal int Within { get; private set; }

		internal Wql(string query)
		{
			int at = 0;
			Match match;
			while ((match = Token.Match(query ?? "", at)).Success && match.Index == at && match.Length > 0)
			{
				tokens.Add(match.Value.Trim());
				at += match.Length;
			}
			if (query == null || query.Substring(at).Trim().Length > 0)
				Invalid();
			Within = 1;
			Expect("SELECT");
			if (!Accept("*"))
			{
				Selected = new List<string>();
				do
					Selected.Add(Word());
				while (Accept(","));
			}
			Expect("FROM");
			ClassName = Word();
			int within;
			if (Accept("WITHIN"))
			{
				if (!int.TryParse(Take(), out within))
					Invalid();
				Within = within;
			}
			if (Accept("WHERE"))
			{
				do
				{
					List<Comparison> all = new List<Comparison>();
					do
						all.Add(ReadComparison());
					while (Accept("AND"));
					where.Add(all);
				}
				while (Accept("OR"));
			}
			if (next < tokens.Count)
				Invalid();
		}

		private static void Invalid()
		{
			throw new ManagementException("Invalid query ");
		}

		private string Take()
		{
			if (next >= tokens.Count)
				Invalid();
			return tokens[next++];
		}

		private bool Accept(string token)
		{
			if (next < tokens.Count && string.Equals(tokens[next], token, StringComparison.OrdinalIgnoreCase))
			{
				next++;
				return true;
			}
			return false;
		}

		private void Expect(string token)
		{
			if (!Accept(token))
				Invalid();
		}

		private string Word()
		{
			string word = Take();
			if (!char.IsLetter(word[0]) && word[0] != '_')
				Invalid();
			return word;
		}

		private Comparison ReadComparison()
		{
			Comparison comparison = new Comparison();
			comparison.Property = Word();
			comparison.Operator = Take().ToUpperInvariant();
			if (Array.IndexOf(new[] { "=", "<>", "!=", "<", ">", "<=", ">=", "ISA" }, comparison.Operator) < 0)
				Invalid();
			string value = Take();
			if (value[0] == '\'' || value[0] == '"')
				comparison.Value = Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1");
			else if (char.IsDigit(value[0]) || value[0] == '-')
			{
				comparison.Value = value;
				comparison.IsNumber = true;
			}
			else
				Invalid();
			return comparison;
		}

		/// <summary>
		/// Whether the WHERE holds for obj; a query with no WHERE holds for every object.
		/// </summary>
		internal bool Holds(ManagementBaseObject obj)
		{
			return where.Count == 0 || where.Exists(all => all.TrueForAll(comparison => Holds(comparison, obj)));
		}

		private static bool Holds(Comparison comparison, ManagementBaseObject obj)
		{
			object value = obj;
			foreach (string name in comparison.Property.Split('.'))
				value = value is ManagementBaseObject ? ((ManagementBaseObject)value)[name] : null;
			if (comparison.Operator == "ISA")
				return value is ManagementBaseObject && string.Equals(value.ToString(), comparison.Value, StringComparison.OrdinalIgnoreCase);
			if (value == null || value is Array || value is ManagementBaseObject)
				return false;
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			double number;
			int order = comparison.IsNumber && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
				? number.CompareTo(double.Parse(comparison.Value, CultureInfo.InvariantCulture))
				: string.Compare(text, comparison.Value, StringComparison.OrdinalIgnoreCase);
			switch (comparison.Operator)
			{
				case "=":
					return order == 0;
				case "<":
					return order < 0;
				case ">":
					return order > 0;
				case "<=":
					return order <= 0;
				case ">=":
					return order >= 0;
				default:
					return order != 0;
			}
		}
	}
}
