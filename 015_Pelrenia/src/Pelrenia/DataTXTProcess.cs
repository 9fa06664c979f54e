using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pelrenia.FileTools
{
	/// <summary>
	/// Reads the columns x, y and the optional esd of a data file text.
	/// </summary>
	public class DataTXTProcess
	{
		private static readonly char[] separators = { ' ', '\t', ',', ';' };

		/// <summary>
		/// Reads one point per row: x y [esd], separated by spaces, tabs, commas or semicolons, with '.' as decimal point.
		/// Blank rows and rows starting with '#', '!' or "//" are skipped, and so are the rows of text before the first
		/// row of numbers (a header). Any other row that is not 2 or more numbers, or that has fewer columns than the
		/// first row of numbers, is written to <paramref name="errors"/> (code 140) and left out. Without a third column,
		/// or with a constant one, <paramref name="e"/> is null.
		/// </summary>
		public void ReadXYE(string text, out double[] x, out double[] y, out double[] e, List<Error> errors)
		{
			List<double> xs = new List<double>();
			List<double> ys = new List<double>();
			List<double> es = new List<double>();
			int columns = 0;
			string[] rows = (text ?? string.Empty).Split('\n');
			for (int r = 0; r < rows.Length; r++)
			{
				string row = rows[r].Trim();
				if (row.Length == 0 || row.StartsWith('#') || row.StartsWith('!') || row.StartsWith("//"))
					continue;
				string[] tokens = row.Split(separators, StringSplitOptions.RemoveEmptyEntries);
				double[] values = new double[System.Math.Min(tokens.Length, 3)];
				bool numbers = tokens.Length >= 2;
				for (int i = 0; i < values.Length && numbers; i++)
					numbers = double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
				if (columns == 0 && !numbers && !double.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
					continue;
				if (!numbers || values.Length < columns)
				{
					errors?.Add(new Error(0, 140, "Data file is corrupted", "DataFile",
						string.Format(CultureInfo.InvariantCulture, "Row {0} (\"{1}\") must have the columns x y{2} as numbers", r + 1, row, columns == 3 ? " esd" : "")));
					continue;
				}
				if (columns == 0)
					columns = values.Length;
				xs.Add(values[0]);
				ys.Add(values[1]);
				if (columns == 3)
					es.Add(values[2]);
			}
			x = xs.ToArray();
			y = ys.ToArray();
			e = null;
			for (int i = 1; i < es.Count; i++)
			{
				if (es[i] != es[0])
				{
					e = es.ToArray();
					break;
				}
			}
		}
	}
}
