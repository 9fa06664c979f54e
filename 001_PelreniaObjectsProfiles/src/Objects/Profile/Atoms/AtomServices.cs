#pragma warning disable SYSLIB1054
#pragma warning disable CA1416
using BaseLibrary;
using BaseLibrary.DependencyInjection;
using BaseLibrary.Math;
using Pelrenia.Objects.Atoms;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelrenia.Objects.Atoms
{
	/// <summary>
	/// Atomic absorption-edge (K edge) data for one element.
	/// </summary>
	/// <remarks>
	/// The two absorption values enclose the edge: one just below
	/// <see cref="EnergyEv"/> and one just above, so callers can both
	/// locate the edge energy in an emission/absorption spectrum and
	/// evaluate the mass absorption on either side.
	/// </remarks>
	public readonly record struct AbsorptionEdge(double EnergyEv, double MassAttenuationBelow, double MassAttenuationAbove);
	/// <summary>
	/// Provides methods to work with atom by a X-ray energy.
	/// </summary>
	/// <remarks>
	/// Data files read if present (searched under the folder given to
	/// <see cref="SetPelreniaFolder(string)"/>):
	/// <code>
	/// Abs\&lt;atom&gt;.txt
	/// HenkeASF\&lt;atom&gt;.nff
	/// </code>
	/// </remarks>
	public class AtomServices : IAtomServices
	{
		// Sentinel used in the Henke .nff files for a missing dispersion term.
		private const double HenkeF1Sentinel = -9990.0;

		private readonly IFileServices fileServices;
		/// <summary>
		/// Null until SetPelreniaFolder runs; the Set methods then throw from Path.Combine, while
		/// GetKEdge returns null.
		/// </summary>
		private string? pelreniaFolder;
		// K edges cached per (pelreniaFolder, normalized symbol). Keyed by the
		// folder too because the folder can be changed after caching.
		private readonly ConcurrentDictionary<(string Folder, string Symbol), AbsorptionEdge?> kEdges = new();

		public AtomServices(IFileServices? ifileServices = null)
		{
			// Falls back to the container, then to a FileServices built from nulls.
			fileServices = ifileServices ?? Locator.ConstantContainer.Resolve<IFileServices>() ?? new FileServices(null, null, null, null, null);
		}

		public void SetPelreniaFolder(string pelreniaFolder)
		{
			// Blank strings are rejected too, still as ArgumentNullException.
			if (string.IsNullOrWhiteSpace(pelreniaFolder))
			{
				throw new ArgumentNullException(nameof(pelreniaFolder));
			}

			this.pelreniaFolder = pelreniaFolder;
		}

		/// <summary>
		/// Interpolates the anomalous scattering factors f' (F1) and f'' (F2) of
		/// an atom at the given energy by bisecting the Henke data table.
		/// </summary>
		/// <remarks>
		/// <b>Preconditions</b> (the behaviour differs when they fail):
		/// the Henke file must exist in the <c>HenkeASF</c> subfolder of the
		/// data folder with at least one data row. If the table cannot bracket
		/// the energy, <c>xy</c> is left unchanged and a failure result is
		/// returned.
		/// </remarks>
		public GOSResult SetAtomScattering(AtomInfo atomInfo, double E)
		{
			var tabela = atomInfo.ASFExpData;
			var i = 1;
			if (tabela.Count > 0)
			{
				// Cached rows are reused only while E lies within their first and last energies;
				// otherwise they are dropped and reread.
				if (tabela[0].E > E || tabela[^1].E < E) tabela.Clear();
			}

			if (tabela.Count == 0)
			{
				List<string>? linhas;
				if (File.Exists(Path.Combine(pelreniaFolder!, "HenkeASF", atomInfo.Symbol.ToLowerInvariant() + ".nff")))
				{
					var stringsLeituraTXT = fileServices.Text.ReadTXT(Path.Combine(pelreniaFolder!, "HenkeASF", atomInfo.Symbol.ToLowerInvariant() + ".nff"));
					if (string.IsNullOrWhiteSpace(stringsLeituraTXT))
					{
						return new GOSResult(false, "There aren't scattering anomalous information of " + atomInfo.Symbol + " in database. fn's are 0");
					}

					// CRLF files leave '\r' on each line; double.Parse allows trailing white
					// space, so the last column still parses.
					linhas = [.. Regex.Split(stringsLeituraTXT, "\n")];
				}
				else
				{
					return new GOSResult(false, "There aren't scattering anomalous information of " + atomInfo.Symbol + ". fn's are 0");
				}
				char[] separador = ['\t'];
				while (linhas?.Count > 0 && string.IsNullOrWhiteSpace(linhas.Last())) linhas.RemoveAt(linhas.Count - 1);
				while (linhas != null && linhas.Count > 0 && string.IsNullOrWhiteSpace(linhas[0])) linhas.RemoveAt(0);
				if (linhas == null || linhas.Count == 0)
				{
					return new GOSResult(false, "There aren't scattering anomalous information of " + atomInfo.Symbol + ". fn's are 0");
				}

				// Row 0 is never read, so the first nonblank line acts as a header; a one-line
				// file fails below.
				i = 1;
				var m1 = i;
				var m2 = linhas.Count - 1;
				i = m1 + (m2 - m1) / 2;
				// Stops on an exact match or when m1, i and m2 are adjacent; blank rows are
				// stepped over. 11 rows start at m1 = 1, m2 = 10, i = 5.
				do
				{
					if (i < 0 || i >= linhas.Count) break;
					if (linhas[i].Split(separador, StringSplitOptions.RemoveEmptyEntries).Length != 0)
					{
						var h = double.Parse(linhas[i].Split(separador, StringSplitOptions.RemoveEmptyEntries)[0], CultureInfo.InvariantCulture);
						if (h < E) m1 = i;
						else if (h > E)
						{
							m2 = i;
						}
						else
							break;
						i = m1 + (m2 - m1) / 2;
					}
					else i++;

				} while (i - m1 > 1 || m2 - i > 1);

				if (i < 0 || i >= linhas.Count)
				{
					return new GOSResult(false);
				}

				// i moves to the last row not above E, then one lower, never below 1: if rows 5
				// and 6 bracket E, rows 4 to 7 load.
				var j = double.Parse(linhas[i].Split(separador, StringSplitOptions.RemoveEmptyEntries)[0], CultureInfo.InvariantCulture);
				if (j > E) i--;
				i--;
				if (i < 1) i = 1;
				for (var k = 0; k < 4; k++)
				{
					if (i + k >= linhas.Count) break;
					{
						var strings = linhas[i + k].Split(separador, StringSplitOptions.RemoveEmptyEntries);
						j = double.Parse(strings[0], CultureInfo.InvariantCulture);
						// Each loaded row needs energy, F1 and F2 as tab-separated numbers, or
						// Parse throws.
						var f1 = double.Parse(strings[1], CultureInfo.InvariantCulture);
						var f2Tab = double.Parse(strings[2], CultureInfo.InvariantCulture);
						ASFExpInfo exp = new(i + k, j, f1, f2Tab);
						var l = 0;
						for (var n = 0; n < tabela.Count; n++)
						{
							if (j > tabela[n].E) l++;
						}

						// The table starts empty here, so ascending rows are appended; a row
						// repeating the last cached energy is skipped, unless l = 0 appends it.
						if (l == 0 || l > tabela.Count - 1)
						{
							tabela.Add(exp);
						}
						else
						{
							if (j != tabela[l].E)
								tabela[l] = exp; //Substitui valor atual
						}
					}
				}
			}

			// tabela[i + 1] is the first row above E; E equal to the highest cached energy finds
			// none and fails.
			i = 0;
			for (; i < tabela.Count - 1; i++)
			{
				if (tabela[i + 1].E > E) break;
			}
			if (i + 1 >= tabela.Count)
			{
				return new GOSResult(false);
			}

			if (atomInfo.Fns.xy == null)
			{
				atomInfo.Fns.xy = new Point();
			}
			var f50 = tabela[i].F1;
			var f100 = tabela[i + 1].F1;
			double f;

			// F1 at or below the sentinel on either side gives f' = 0.
			if (f50 <= HenkeF1Sentinel || f100 <= HenkeF1Sentinel)
			{
				f = 0.0;
			}
			else
			{
				var e50 = tabela[i].E;
				var e100 = tabela[i + 1].E;
				// Henke F1 includes Z: F1 = 27.3 with Z = 26 gives f' = 1.3.
				f = NumericMethods.Interpolation(e50, f50, e100, f100, E) - atomInfo.AtomicNumber;
			}

			// FnsOld must be copied before Fns.xy is written, or it would get the new value.
			if (atomInfo.FnsOld.X != atomInfo.Fns.xy.X)
			{
				atomInfo.FnsOld.X = atomInfo.Fns.xy.X;
			}

			if (atomInfo.Fns.xy.X != f)
			{
				atomInfo.Fns.xy.X = f;
			}

			if (atomInfo.FnsOld.Y != atomInfo.Fns.xy.Y)
			{
				atomInfo.FnsOld.Y = atomInfo.Fns.xy.Y;
			}

			var f2 = NumericMethods.InterpolationLogLog(tabela[i].E, tabela[i].F2,
				tabela[i + 1].E, tabela[i + 1].F2, E);
			if (atomInfo.Fns.xy.Y != f2)
			{
				atomInfo.Fns.xy.Y = f2;
			}

			return new GOSResult(true);
		}

		private static readonly char[] separador = ['\t'];

		/// <summary>
		/// Interpolates the atomic absorption mass n(E)/ρ of an atom at the
		/// given energy by bisecting the absorption data table.
		/// </summary>
		/// <remarks>
		/// If the table cannot bracket the energy, the absorption value is left
		/// unchanged and a failure result is returned.
		/// </remarks>
		public GOSResult SetAbsorption(AtomInfo atomInfo, double E)
		{
			var tabela = atomInfo.AbsExpInfos;
			var i = 1;
			var errorDefaultString = "There aren't atomic absorption information of " + atomInfo.Symbol + ".";
			if (tabela.Count > 0)
			{
				if (tabela[0].E > E || tabela[^1].E < E) tabela.Clear();
			}

			if (tabela.Count == 0)
			{
				List<string>? linhas;
				// Same loading and bracketing as SetAtomScattering, with two columns: energy and
				// absorption.
				var caminho = Path.Combine(pelreniaFolder!, "Abs", atomInfo.Symbol.ToLowerInvariant() + ".txt");
				if (File.Exists(caminho))
				{
					var stringsLeituraTXT = fileServices.Text.ReadTXT(caminho);

					if (string.IsNullOrWhiteSpace(stringsLeituraTXT))
					{
						return new GOSResult(false, errorDefaultString);
					}
					else
					{
						linhas = [.. Regex.Split(stringsLeituraTXT, "\n")];
					}
				}
				else
				{
					return new GOSResult(false, errorDefaultString);
				}

				while (linhas?.Count > 0 && string.IsNullOrWhiteSpace(linhas.Last())) linhas.RemoveAt(linhas.Count - 1);
				while (linhas != null && linhas.Count > 0 && string.IsNullOrWhiteSpace(linhas[0])) linhas.RemoveAt(0);
				if (linhas == null || linhas.Count == 0)
				{
					return new GOSResult(false, errorDefaultString);
				}

				i = 1;
				var m1 = i;
				var m2 = linhas.Count - 1;
				i = m1 + (m2 - m1) / 2;
				do
				{
					if (i < 0 || i >= linhas.Count) break;
					if (linhas[i].Split(separador, StringSplitOptions.RemoveEmptyEntries).Length != 0)
					{
						var h = double.Parse(linhas[i].Split(separador, StringSplitOptions.RemoveEmptyEntries)[0], CultureInfo.InvariantCulture);
						if (h < E) m1 = i;
						else if (h > E)
						{
							m2 = i;
						}
						else
							break;
						i = m1 + (m2 - m1) / 2;
					}
					else i++;
				} while (i - m1 > 1 || m2 - i > 1);
				if (i < 0 || i >= linhas.Count)
				{
					return new GOSResult(false);
				}

				var j = double.Parse(linhas[i].Split(separador, StringSplitOptions.RemoveEmptyEntries)[0], CultureInfo.InvariantCulture);
				if (j > E) i--;
				i--;
				if (i < 1) i = 1;
				for (var k = 0; k < 4; k++)
				{
					if (i + k >= linhas.Count) break;
					{
						var strings = linhas[i + k].Split(separador, StringSplitOptions.RemoveEmptyEntries);

						j = double.Parse(strings[0], CultureInfo.InvariantCulture);
						var abs = double.Parse(strings[1], CultureInfo.InvariantCulture);

						AbsExpInfo exp = new(i + k, j, abs);
						var l = 0;
						for (var m = 0; m < tabela.Count; m++)
						{
							if (j > tabela[m].E) l++;
						}

						if (l == 0 || l > tabela.Count - 1)
						{
							tabela.Add(exp);
						}
						else
						{
							if (j != tabela[l].E)
								tabela[l] = exp; //Substitui valor atual
						}
					}
				}
			}

			i = 0;
			for (; i < tabela.Count - 1; i++)
			{
				if (tabela[i + 1].E > E) break;
			}
			if (i + 1 >= tabela.Count)
			{
				return new GOSResult(false);
			}

			if (atomInfo.Fns.xy == null)
			{
				atomInfo.Fns.xy = new Point();
			}

			double e1l = tabela[i].E, abs1l = tabela[i].Abs;
			double e2l = tabela[i + 1].E, abs2l = tabela[i + 1].Abs;
			var absorcao = NumericMethods.InterpolationLogLog(e1l, abs1l, e2l, abs2l, E);

			if (atomInfo.AbsOld != atomInfo.Abs)
			{
				atomInfo.SetAbsOld(atomInfo.Abs);
			}

			// Changes of 1e-12 or less leave Abs untouched.
			if (System.Math.Abs(atomInfo.Abs - absorcao) > 1e-12)
			{
				atomInfo.SetAbs(
					absorcao);
			}

			return new GOSResult(true);
		}

		/// <summary>
		/// Returns the K-edge energy and the mass absorption just above and
		/// below it for an element, or <see langword="null"/> when the
		/// absorption data file is missing or gives no value at the K edge.
		/// </summary>
		/// <remarks>
		/// The data file holds many edges of which the K edge is the highest
		/// energy, so it is the last repeated tabulated energy. Results are
		/// cached per folder and element so the file is read at most once.
		/// </remarks>
		public AbsorptionEdge? GetKEdge(string symbol)
		{
			// Read once so the cache key and the file read use the same folder.
			var folder = pelreniaFolder;
			if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(folder)) return null;

			// " Fe" and "fe" share one entry. Null results are cached too, so a file added later
			// is not seen; GetOrAdd may run ReadKEdge twice under contention.
			return kEdges.GetOrAdd((folder!, symbol.Trim().ToLowerInvariant()), ReadKEdge);
		}

		private AbsorptionEdge? ReadKEdge((string Folder, string Symbol) key)
		{
			var caminho = Path.Combine(key.Folder, "Abs", key.Symbol + ".txt");
			if (!File.Exists(caminho)) return null;

			var texto = fileServices.Text.ReadTXT(caminho);
			if (string.IsNullOrWhiteSpace(texto)) return null;

			AbsorptionEdge? edge = null;
			var anterior = double.NaN;
			double absAnterior = double.NaN;
			foreach (var linha in Regex.Split(texto, "\n"))
			{
				var partes = linha.Split(separador, StringSplitOptions.RemoveEmptyEntries);
				if (partes.Length < 2
					|| !double.TryParse(partes[0], NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var energia)
					|| !double.TryParse(partes[1], NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var abs))
				{
					// A non-numeric line resets the previous energy so that it
					// cannot be taken for an edge.
					anterior = double.NaN;
					continue;
				}

				// Equal energies on consecutive rows mark an edge, and the last such pair wins:
				// (10, 50) then (10, 400) give edge (10, 50, 400).
				if (energia == anterior) edge = new AbsorptionEdge(energia, absAnterior, abs);
				anterior = energia;
				absAnterior = abs;
			}
			return edge;
		}

		/// <summary>
		/// Sets the atomic mass from the element data; currently a no-op that
		/// reports success.
		/// </summary>
		public GOSResult SetAtomicMass(AtomInfo atomInfo)
		{
			return new GOSResult(true);
		}
	}
}
