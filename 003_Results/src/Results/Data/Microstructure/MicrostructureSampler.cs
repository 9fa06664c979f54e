/*
 * Turns one catalogued microstructure item of a results document into plot data. Sample finds the
 * item by id, fills in default options, checks the angular resolution and then hands off. Items
 * with chart data go to Chart, which checks the options against the chart's choice, number and
 * series arguments and evaluates its curves. All other items go to Surface, which samples a
 * spherical function on a theta/phi grid, traces three sections through pairs of crystal axes and
 * projects the grid onto one or three lattice planes. Segments splits each projected line at its
 * gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary.Math;

namespace Pelrenia.Results.Microstructure
{
	/// <summary>Samples microstructure items as charts or as angularly sampled surfaces.</summary>
	public sealed class MicrostructureSampler : IMicrostructureSampler
	{
		private readonly IResultsPlaneGeometryResolver geometry;
		private readonly IResultsPlaneProjector projector;

		/// <summary>
		/// Passing null for either collaborator uses the default resolver or projector, so callers
		/// only need to supply them to replace that behaviour.
		/// </summary>
		public MicrostructureSampler(IResultsPlaneGeometryResolver geometry = null, IResultsPlaneProjector projector = null)
		{
			this.geometry = geometry ?? new ResultsPlaneGeometryResolver();
			this.projector = projector ?? new ResultsPlaneProjector();
		}

		public MicrostructurePlotData Sample(ResultsMain results, string itemId, MicrostructurePlotOptions options = null)
		{
			// The entry list is rebuilt from the results on every call, and the id must match a
			// descriptor in it exactly; otherwise the call fails with an ArgumentException naming
			// itemId.
			MicrostructureCatalog.Entry entry = MicrostructureCatalog.Entries(results).FirstOrDefault(e => e.Descriptor.Id == itemId)
				?? throw new ArgumentException("Unknown microstructure item. List get_results with includeMicrostructure first.", nameof(itemId));

			if (options == null)
			{
				// Chart treats a ResolutionLevel of 3 and a PositiveSide of true as unset, so
				// these defaults must keep those values or chart requests made without options
				// would be rejected.
				options = new MicrostructurePlotOptions(null, null, null, null, 8, true, null, 3, true);
			}

			// This range is checked for charts as well, although only Surface reads
			// AngularResolution.
			if (options.AngularResolution < 4 || options.AngularResolution > 90)
			{
				throw new ArgumentException("Angular resolution must be between 4 and 90.");
			}

			ResultsChartData chart = entry.Chart;
			// An entry with no chart data is always treated as a surface.
			return chart == null ? Surface(entry, options) : Chart(entry, chart, options);
		}

		private static MicrostructurePlotData Chart(MicrostructureCatalog.Entry entry, ResultsChartData chart, MicrostructurePlotOptions options)
		{
			if (options.SurfaceArgument.HasValue)
			{
				throw new ArgumentException("A chart does not accept a surface argument.");
			}

			// Plane options count as unset only at exactly level 3 and PositiveSide true, so a
			// PositiveSide of null or false is rejected here.
			if (options.PlaneHKL != null || options.ResolutionLevel != 3 || options.PositiveSide != true)
			{
				throw new ArgumentException("Plane selections apply to surfaces only.");
			}

			// An explicit choice must exist in the chart's choice argument and be marked
			// available; an unavailable key is rejected even though it is listed.
			if (options.ChoiceKey != null)
			{
				bool available = chart.ChoiceArgument != null
					&& chart.ChoiceArgument.Options.Any(c => c.Key == options.ChoiceKey && c.IsAvailable);
				if (!available)
				{
					throw new ArgumentException("Unknown or unavailable chart choice.");
				}
			}

			string choice = chart.ResolveChoice(options.ChoiceKey)?.Key;

			// Caller numbers replace the chart's defaults for the resolved choice as a whole, and
			// the defaults are converted to double so both paths share the finiteness and range
			// checks.
			double[] numbers = options.NumberArguments
				?? chart.CreateDefaultArguments(choice).Select(value => Convert.ToDouble(value)).ToArray();
			if (numbers.Any(number => !double.IsFinite(number)))
			{
				throw new ArgumentException("Arguments must be finite.");
			}

			object[] arguments = numbers.Select(number => (object)number).ToArray();
			// TryGetXRange serves only as a validator here; its range, step and label outputs are
			// discarded.
			if (!chart.TryGetXRange(arguments, out double _, out double _, out string _, choice))
			{
				throw new ArgumentException("Chart arguments are outside their limits or do not define an increasing range.");
			}

			string[] series = options.SeriesKeys
				?? chart.SeriesArgument?.DefaultSelection.ToArray()
				?? Array.Empty<string>();

			ResultsChartSeriesArgument seriesArgument = chart.SeriesArgument;
			// The series must have no duplicates. A chart without a series argument takes none;
			// otherwise between one and MaxSelected keys are allowed, each matching an option key.
			if (series.Distinct().Count() != series.Length
				|| (seriesArgument == null
					? series.Length != 0
					: series.Length == 0
						|| series.Length > seriesArgument.MaxSelected
						|| series.Any(key => !seriesArgument.Options.Any(option => option.Key == key))))
			{
				throw new ArgumentException("Select available series, within the chart's selection limit.");
			}

			if (chart.PointCount < 2 || chart.PointCount > 10000)
			{
				throw new ArgumentException("Chart point count is outside the export limit.");
			}

			MicrostructureCurve[] curves = chart.Evaluate(arguments, series, choice)
				.Select(curve => new MicrostructureCurve(curve.Name, curve.X, curve.Y))
				.ToArray();
			// Counts the points each curve lost from the chart's point count. For example, a point
			// count of 200 with curves of 195 and 200 points gives 5 skipped.
			int skipped = curves.Sum(curve => chart.PointCount - curve.X.Length);
			if (curves.Length == 0 || curves.All(curve => curve.X.Length == 0))
			{
				throw new ArgumentException("This chart has no finite points for the selected arguments.");
			}

			// The descriptor is copied with the number arguments of the resolved choice, since the
			// catalog's argument list may differ per choice.
			MicrostructureDescriptor descriptor = entry.Descriptor with
			{
				Arguments = MicrostructureCatalog.Arguments(chart.GetNumberArguments(choice))
			};

			MicrostructurePlotData data = new MicrostructurePlotData(
				descriptor,
				chart.GetDescription(choice),
				chart.XAxisLabel,
				chart.GetYAxisLabel(choice),
				choice,
				numbers.ToArray(),
				series.ToArray(),
				null,
				curves,
				chart.GetMarkers(choice).Where(marker => double.IsFinite(marker.X)).ToArray(),
				Array.Empty<MicrostructureSurfacePoint[]>(),
				Array.Empty<MicrostructureCurve>(),
				skipped,
				true);

			SizeDistributionChartInfo sizeDistribution = chart.SizeDistribution;
			// A size distribution record is attached only when the chart carries size distribution
			// info; otherwise the property is cleared to null.
			data.SizeDistribution = sizeDistribution != null ? SizeDistributionRecord.FromInfo(chart.Label, sizeDistribution) : null;
			return data;
		}

		private MicrostructurePlotData Surface(MicrostructureCatalog.Entry entry, MicrostructurePlotOptions options)
		{
			// Empty series or number arrays are tolerated; only non-empty chart options are
			// rejected.
			if (options.ChoiceKey != null || options.SeriesKeys?.Length > 0 || options.NumberArguments?.Length > 0)
			{
				throw new ArgumentException("A surface accepts a surface argument and angular resolution, not chart options.");
			}

			Results3DData surface = entry.Surface;

			if (options.ResolutionLevel < 2 || options.ResolutionLevel > 199)
			{
				throw new ArgumentException("Projection level count must be between 2 and 199.");
			}

			MicrostructureCrystalFrame frame = MicrostructureCrystalFrame.Resolve(entry.Phase.Cell);
			// An explicit HKL gives a single projection plane; without one, the (100), (010) and
			// (001) planes are projected.
			double[][] planes = options.PlaneHKL != null
				? new[] { options.PlaneHKL.ToArray() }
				: new[] { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } };
			ResultsPlaneGeometry[] geometries = planes
				.Select(hkl => geometry.Resolve(hkl, frame.G, frame.Lattice))
				.ToArray();

			// An explicit surface argument overrides the descriptor's default, and the check below
			// rejects an explicit argument only for surfaces that have no argument label.
			double? argument = options.SurfaceArgument ?? entry.Descriptor.SurfaceArgument;
			if (argument.HasValue && !double.IsFinite(argument.Value))
			{
				throw new ArgumentException("Surface argument must be finite.");
			}

			if (surface.ArgumentLabel != null && !argument.HasValue)
			{
				throw new ArgumentException("This surface requires a numeric argument.");
			}

			if (surface.ArgumentLabel == null && options.SurfaceArgument.HasValue)
			{
				throw new ArgumentException("This surface has no argument.");
			}

			Func<double, double, object, double> evaluate = surface.GetSphericalFunctionWithArgument();
			int skipped = 0;
			int resolution = options.AngularResolution;
			// With resolution n, there are n+1 rows with theta from 0 to pi. The poles get one
			// column; other rows get 2n+1 columns with phi from 0 to 2pi inclusive. For n = 8 that
			// is 9 rows of up to 17 points, and the first and last columns coincide.
			MicrostructureSurfacePoint[][] rows = new MicrostructureSurfacePoint[resolution + 1][];
			Point3D[][] mesh = new Point3D[resolution + 1][];

			for (int row = 0; row <= resolution; row++)
			{
				List<MicrostructureSurfacePoint> points = new List<MicrostructureSurfacePoint>();
				int columns = row == 0 || row == resolution ? 1 : 2 * resolution + 1;
				mesh[row] = new Point3D[columns];

				for (int column = 0; column < columns; column++)
				{
					double theta = System.Math.PI * row / resolution;
					double phi = System.Math.PI * column / resolution;
					double value = evaluate(theta, phi, argument);

					if (!double.IsFinite(value))
					{
						skipped++;
						// A NaN point keeps the mesh aligned with the grid for the projector,
						// while the rows array simply leaves the point out.
						mesh[row][column] = new Point3D(double.NaN, double.NaN, double.NaN);
						continue;
					}

					// NegativeIsZero clamps only the plotted radius; the point still stores the
					// raw value.
					double radius = options.NegativeIsZero ? System.Math.Max(0d, value) : value;
					MicrostructureSurfacePoint point = new MicrostructureSurfacePoint(
						theta,
						phi,
						value,
						radius * System.Math.Sin(theta) * System.Math.Cos(phi),
						radius * System.Math.Sin(theta) * System.Math.Sin(phi),
						radius * System.Math.Cos(theta));
					points.Add(point);
					mesh[row][column] = new Point3D(point.X, point.Y, point.Z);
				}

				rows[row] = points.ToArray();
			}

			if (rows.All(sampled => sampled.Length == 0))
			{
				throw new ArgumentException("This surface has no finite points.");
			}

			Point3D[] axes =
			{
				frame.ToCartesian(new Point3D(1d, 0d, 0d)),
				frame.ToCartesian(new Point3D(0d, 1d, 0d)),
				frame.ToCartesian(new Point3D(0d, 0d, 1d))
			};

			// For each axis pair, the first axis is normalised and the second is made orthogonal
			// to it. A circle of 4n+1 directions in that plane is then sampled, each direction
			// converted to theta and an azimuth folded into [0, 2pi), and the result plotted in
			// the in-plane frame. Non-finite section samples add to the same skipped count as the
			// grid.
			List<MicrostructureCurve> sections = new List<MicrostructureCurve>();
			foreach ((int first, int second, string name) in new[] { (0, 1, "ab"), (1, 2, "bc"), (0, 2, "ac") })
			{
				Point3D u = axes[first] / PointExtension.Length(axes[first]);
				Point3D v = axes[second] - u * GeometryMethods.Dot(axes[second], u);
				v /= PointExtension.Length(v);

				List<double> xs = new List<double>();
				List<double> ys = new List<double>();
				for (int step = 0; step <= 4 * resolution; step++)
				{
					double angle = 2 * System.Math.PI * step / (4 * resolution);
					Point3D direction = u * System.Math.Cos(angle) + v * System.Math.Sin(angle);
					double azimuth = System.Math.Atan2(direction.Y, direction.X);
					if (azimuth < 0d)
					{
						azimuth += 2 * System.Math.PI;
					}

					double value = evaluate(System.Math.Acos(System.Math.Clamp(direction.Z, -1d, 1d)), azimuth, argument);
					if (!double.IsFinite(value))
					{
						skipped++;
						continue;
					}

					if (options.NegativeIsZero)
					{
						value = System.Math.Max(0d, value);
					}

					xs.Add(value * System.Math.Cos(angle));
					ys.Add(value * System.Math.Sin(angle));
				}

				sections.Add(new MicrostructureCurve(name, xs.ToArray(), ys.ToArray()));
			}

			// Axis limits come from the largest absolute coordinate of the whole surface under the
			// same argument and clamping, so they are symmetric about zero.
			string unit = surface.Quantity.Unit;
			(double axisLimit, double axisStep) = Results3DScale.SymmetricLimits(
				Results3DScale.MaxAbsCoordinate(surface, argument, options.NegativeIsZero));

			// Each plane projection pairs the resolved plane axes with the projector's level lines
			// over the grid; every line is split at NaN points into separate curves.
			return new MicrostructurePlotData(
				entry.Descriptor,
				surface.Description ?? "",
				Results3DScale.AxisTitle("x", unit),
				Results3DScale.AxisTitle("y", unit),
				null,
				Array.Empty<double>(),
				Array.Empty<string>(),
				argument,
				Array.Empty<MicrostructureCurve>(),
				Array.Empty<ResultsChartMarker>(),
				rows,
				sections.ToArray(),
				skipped,
				options.NegativeIsZero)
			{
				Quantity = surface.Quantity.Name,
				Unit = unit,
				AxisLimit = axisLimit,
				AxisStep = axisStep,
				PlaneProjections = geometries
					.Select((plane, index) => new MicrostructurePlaneProjection(
						planes[index],
						options.PositiveSide,
						plane.Normal.PointToArray(),
						plane.AxisX.PointToArray(),
						plane.AxisY.PointToArray(),
						plane.AxisXLattice.PointToArray(),
						plane.AxisYLattice.PointToArray(),
						projector.Project(mesh, plane, options.ResolutionLevel, options.PositiveSide)
							.Select(line => new MicrostructureProjectionLevel(line.Level, Segments(line.Points)))
							.ToArray()))
					.ToArray()
			};
		}

		/// <summary>Splits a projected line into curves at its non-finite points.</summary>
		private static MicrostructureCurve[] Segments(Point2D[] points)
		{
			// Flush emits the current run only when it has points, so consecutive gaps produce no
			// empty curves. For example, (0,0), (1,1), NaN, (2,2) yields curves of two points and
			// one point.
			List<MicrostructureCurve> segments = new List<MicrostructureCurve>();
			List<double> x = new List<double>();
			List<double> y = new List<double>();

			void Flush()
			{
				if (x.Count > 0)
				{
					segments.Add(new MicrostructureCurve("", x.ToArray(), y.ToArray()));
				}

				x.Clear();
				y.Clear();
			}

			foreach (Point2D point in points)
			{
				if (double.IsFinite(point.X) && double.IsFinite(point.Y))
				{
					x.Add(point.X);
					y.Add(point.Y);
				}
				else
				{
					Flush();
				}
			}

			// The final flush emits the run that ends without a trailing non-finite point.
			Flush();
			return segments.ToArray();
		}
	}
}
