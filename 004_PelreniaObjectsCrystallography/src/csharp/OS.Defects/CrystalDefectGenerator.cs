/*
 * Builds a DefectBlock, a finite block of crystal atoms holding one or several defects, from a
 * ResultsCell and a DefectRequest. Generate validates the block size and any explicit cell counts,
 * builds a DefectLattice, and then routes the request. A list of several defects goes to Combined.
 * A list of one is unwrapped into an ordinary request. Any other request is dispatched by defect
 * kind. Problems are reported as text in block.Diagnostics and the block is returned early, so
 * only null arguments throw. The helpers here serve the builders: they enumerate lattice points,
 * place and centre each defect of a combined request in the block's frame, reject overlapping
 * defects, sum displacement fields, classify atoms, and build the Burgers circuit and annotation
 * geometry.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using BaseLibrary;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

public sealed partial class CrystalDefectGenerator :
    IDefectAnimationGenerator,
    ICrystalDefectGenerator,
    IIonicDefectGenerator
{
    public CrystalDefectGenerator(
        IVoidAnalysisService? voids = null)
    {
        // A null argument falls back to a new VoidAnalysisService, so the field is never null
        // after construction.
        this.voids = voids ?? new VoidAnalysisService();
    }

    /// <summary>
    /// The block is returned whether or not generation succeeds; callers must inspect
    /// block.Diagnostics to tell a failed request from an empty one.
    /// </summary>
    public DefectBlock Generate(ResultsCell cell, DefectRequest request)
    {
        ArgumentNullException.ThrowIfNull(cell);
        ArgumentNullException.ThrowIfNull(request);
        DefectBlock block = new();
        // The symmetric BlockCells size is checked only when no explicit Cells are given, because
        // explicit counts replace it; BlockCells 0 with Cells (2, 2, 2) therefore passes here.
        if (request.Cells is null &&
            (request.BlockCells < 1 || request.BlockCells > MaxBlockCells))
        {
            block.Diagnostics.Add(
                $"Choose a block of 1 to {MaxBlockCells} cells.");
            return block;
        }

        // ValidCells accepts null, so this line only rejects explicit counts outside 1 to 60.
        if (!ValidCells(block, request.Cells))
            return block;
        DefectLattice? lattice = DefectLattice.TryCreate(
            cell, out string reason);
        if (lattice is null)
        {
            block.Diagnostics.Add(reason);
            return block;
        }

        // Cell and LatticeCode are set before dispatch, so a block whose defect builder later
        // fails still reports the lattice it was built for.
        block.Cell = lattice.Cell;
        block.LatticeCode = lattice.Code;
        IReadOnlyList<DefectRequest>? composite = request.Defects;
        if (composite is not null && composite.Count > 1)
        {
            Combined(block, lattice, cell, request, composite);
            return block;
        }

        // The nested defect keeps its own kind, site and relaxation flags but takes every
        // block-level setting from the outer request. Defects is cleared to null so the recursive
        // call reaches the kind switch instead of unwrapping again.
        if (request.Defects is { Count: 1 } single)
        {
            return Generate(cell, single[0] with
            {
                BlockCells = request.BlockCells,
                Cells = request.Cells,
                Poisson = request.Poisson,
                RelaxVacancy = request.RelaxVacancy,
                CircuitHalfSize = request.CircuitHalfSize,
                SnapCore = request.SnapCore,
                MaxAtoms = request.MaxAtoms,
                Defects = null,
                PrimaryDefect = 0,
            });
        }

        switch (request.Kind)
        {
            case DefectKind.Vacancy:
            case DefectKind.SubstitutionalLarger:
            case DefectKind.SubstitutionalSmaller:
                PointDefect(block, lattice, request);
                break;
            case DefectKind.Interstitial:
                Interstitial(
                    block, lattice, cell, request);
                break;
            case DefectKind.DumbbellInterstitial:
                Dumbbell(block, lattice, request);
                break;
            case DefectKind.EdgeDislocation:
            case DefectKind.ScrewDislocation:
                Dislocation(block, lattice, request);
                break;
            case DefectKind.Twin:
            case DefectKind.IntrinsicStackingFault:
            case DefectKind.ExtrinsicStackingFault:
                Planar(block, lattice, request);
                break;
            case DefectKind.I1StackingFault:
                HexFault(block, lattice, request);
                break;
            case DefectKind.AntiphaseBoundary:
                Antiphase(block, lattice, request);
                break;
            // Kinds without a builder leave a diagnostic; the block still carries the lattice
            // fields set above.
            default:
                block.Diagnostics.Add(
                    "This defect is not available.");
                break;
        }

        return block;
    }

    private static void TooManyAtoms(
        DefectBlock block,
        int count,
        int maxAtoms)
    {
        // Invariant culture makes the two counts format the same under any current culture.
        block.Diagnostics.Add(string.Format(
            CultureInfo.InvariantCulture,
            "The block would hold {0} atoms, more than {1}; " +
            "choose a smaller block.",
            count,
            maxAtoms));
    }

    /// <summary>
    /// When no explicit Cells are given, this falls back to the symmetric box overload. Otherwise
    /// it enumerates through a DefectCellDomain built from the counts, origin and frame, and it
    /// fails with a diagnostic when the count exceeds MaxAtoms.
    /// </summary>
    private static bool TryEnumerate(
        DefectBlock block,
        DefectLattice lattice,
        DefectRequest request,
        DefectVector origin,
        IReadOnlyList<DefectVector> frame,
        DefectVector half,
        out List<LatticePoint> points)
    {
        if (request.Cells is null)
        {
            return TryEnumerate(
                block,
                lattice,
                request.MaxAtoms,
                origin,
                frame,
                half,
                out points);
        }

        // The out list is assigned before the validity check so the early return still leaves
        // points non-null.
        points = [];
        if (!ValidCells(block, request.Cells))
            return false;
        DefectCellDomain domain = new(
            lattice, request.Cells, origin, frame);
        // The returned count is compared with the limit rather than the list length, so a count
        // above MaxAtoms is treated as an overflowing block.
        int count = lattice.Enumerate(
            domain, request.MaxAtoms, out points);
        if (count > request.MaxAtoms)
        {
            TooManyAtoms(
                block, count, request.MaxAtoms);
            return false;
        }

        // The block's origin, frame, lattice fields and domain are written only on success, so a
        // failed enumeration leaves them as they were.
        block.Origin = origin;
        block.Frame = frame;
        block.Cell = lattice.Cell;
        block.LatticeCode = lattice.Code;
        block.Domain = domain;
        return true;
    }

    /// <summary>
    /// Returns true for null or for counts of 1 to 60 on every axis; for example, (0, 5, 5) or (61,
    /// 1, 1) adds a diagnostic and returns false.
    /// </summary>
    private static bool ValidCells(
        DefectBlock block,
        DefectCellCounts? cells)
    {
        // The && operators bind tighter than ||, so the condition reads as null, or all three axes
        // in range.
        if (cells is null ||
            cells.A >= 1 && cells.A <= 60 &&
            cells.B >= 1 && cells.B <= 60 &&
            cells.C >= 1 && cells.C <= 60)
        {
            return true;
        }

        const int maximum = 60;
        block.Diagnostics.Add(
            $"The requested block ({cells.A}, {cells.B}, {cells.C}) " +
            "has an invalid cell count. Each axis allows 1 to " +
            $"{maximum} cells. Choose a count within that range.");
        return false;
    }

    /// <summary>
    /// Enumerates lattice points in the box from -half to half around origin, expressed in frame.
    /// Unlike the cell-count path, this one also treats an empty result as an error.
    /// </summary>
    private static bool TryEnumerate(
        DefectBlock block,
        DefectLattice lattice,
        int maxAtoms,
        DefectVector origin,
        IReadOnlyList<DefectVector> frame,
        DefectVector half,
        out List<LatticePoint> points)
    {
        int count = lattice.Enumerate(
            origin, frame, -half, half,
            maxAtoms, out points);
        if (count > maxAtoms)
        {
            TooManyAtoms(block, count, maxAtoms);
            return false;
        }

        if (points.Count == 0)
        {
            block.Diagnostics.Add(
                "The block holds no atoms; choose a larger block.");
            return false;
        }

        block.Origin = origin;
        block.Frame = frame;
        return true;
    }

    /// <summary>
    /// Half-extents are the cell count times each lattice length, so 3 cells with A = 4 give x from
    /// -12 to 12, a span of six cells.
    /// </summary>
    private static DefectVector CellHalf(
        DefectLattice lattice,
        int cells) =>
        new(cells * lattice.A,
            cells * lattice.B,
            cells * lattice.C);

    /// <summary>
    /// Gives no diagnostics and runs no validation, and leaves the limit check to the caller. In
    /// cell-count mode it also stores the domain on the block, which later calls such as VoidOrbit
    /// read.
    /// </summary>
    private static int EnumerateRequested(
        DefectBlock block,
        DefectLattice lattice,
        DefectRequest request,
        DefectVector origin,
        IReadOnlyList<DefectVector> frame,
        DefectVector min,
        DefectVector max,
        int limit,
        out List<LatticePoint> points)
    {
        DefectCellCounts? cells = request.Cells;
        if (cells is null)
            return lattice.Enumerate(
                origin, frame, min, max, limit, out points);
        block.Domain = new DefectCellDomain(
            lattice, cells, origin, frame);
        return lattice.Enumerate(
            block.Domain, limit, out points);
    }

    /// <summary>
    /// Returns symmetric copies of the given fractional positions that fall inside the block. It
    /// uses block.Domain when one has been stored and otherwise uses the box of half-extent half,
    /// so it must run after any domain is assigned.
    /// </summary>
    private static List<DefectVector> VoidOrbit(
        DefectBlock block,
        DefectLattice lattice,
        IEnumerable<double[]> positions,
        DefectVector origin,
        IReadOnlyList<DefectVector> frame,
        DefectVector half)
    {
        DefectCellDomain? domain = block.Domain;
        if (domain is null)
            return lattice.EnumerateOrbit(
                positions, origin, frame, -half, half);
        return lattice.EnumerateOrbit(positions, domain);
    }

    /// <summary>
    /// Builds the Placed record for one item of a combined request in that item's own origin and
    /// frame. It returns false with a diagnostic when the lattice does not support the kind or the
    /// core cannot be placed.
    /// </summary>
    private bool TryPlace(
        DefectBlock block,
        DefectLattice lattice,
        ResultsCell cell,
        DefectRequest request,
        DefectRequest item,
        [NotNullWhen(true)] out Placed? placed)
    {
        placed = null;
        IReadOnlyList<DefectVector> frame = CellFrame;
        // The reference origin is the Cartesian position of the first position of the first site.
        DefectVector origin = lattice.ToCartesian(
            lattice.Sites[0].Positions[0].ToArray());
        switch (item.Kind)
        {
            case DefectKind.Vacancy:
            case DefectKind.SubstitutionalLarger:
            case DefectKind.SubstitutionalSmaller:
                placed = new Placed
                {
                    Item = item,
                    Origin = origin,
                    Frame = frame
                };
                return true;
            case DefectKind.DumbbellInterstitial:
                // The face-centred flag is kept on the record because Center later chooses the
                // dumbbell axis from it.
                bool faceCentered =
                    CloseStacking.IsFaceCenteredCubic(lattice, IsCubic);
                if (!faceCentered &&
                    !DislocationGeometry.IsBodyCenteredCubic(lattice, IsCubic))
                {
                    block.Diagnostics.Add(
                        "Self-interstitial dumbbells are drawn in " +
                        "face-centred and body-centred cubic cells with " +
                        "one site in this version.");
                    return false;
                }
                placed = new Placed
                {
                    Item = item,
                    Origin = origin,
                    Frame = frame,
                    FaceCentered = faceCentered
                };
                return true;
            case DefectKind.Interstitial:
                // The chosen void fixes the item's origin, and the analysis, element and radius
                // are kept for centring, strength and illustrative text.
                if (!TryChooseVoid(
                        block, cell, item,
                        out VoidAnalysis analysis,
                        out ResultsAtom site,
                        out double[] place,
                        out string element,
                        out double radius))
                {
                    return false;
                }

                placed = new Placed
                {
                    Item = item,
                    Origin = lattice.ToCartesian(place),
                    Frame = frame,
                    Analysis = analysis,
                    Void = site,
                    Place = place,
                    Element = element,
                    Radius = radius
                };
                return true;
        }

        // Kinds not matched above reach the dislocation path; edge dislocations are the only ones
        // treated as edge, and any other kind is treated as screw.
        bool edge = item.Kind == DefectKind.EdgeDislocation;
        // The core snapping setting comes from the outer request, so every line in a combined
        // block snaps the same way.
        DefectRequest chosen = item with
        {
            SnapCore = request.SnapCore
        };
        double a = lattice.A;
        // hx is the block half-width in Cartesian units; for example, BlockCells 4 with a = 3
        // gives 12.
        double hx = request.BlockCells * a;
        // For simple cubic, the frame origin is moved half a lattice spacing in x and y from the
        // atom site, and any cell-count domain uses the same shifted origin so atoms and core
        // agree.
        if (IsSimpleCubic(lattice))
        {
            if (request.Cells is { } cells)
            {
                block.Domain = new DefectCellDomain(
                    lattice,
                    cells,
                    origin + new DefectVector(a / 2d, a / 2d, 0d),
                    frame);
            }
            if (!TryCoreRadius(block, chosen, a, out double coreRadius) ||
                !TryPlaceCore(
                    block,
                    chosen,
                    new DefectVector(a, a, 0d),
                    hx,
                    a,
                    out DefectVector start))
            {
                return false;
            }

            // The Burgers vector has length a, along x for an edge and along the line direction z
            // for a screw.
            DefectVector burgers = edge
                ? new DefectVector(a, 0d, 0d)
                : new DefectVector(0d, 0d, a);
            placed = new Placed
            {
                Item = item,
                Origin = origin + new DefectVector(a / 2d, a / 2d, 0d),
                Frame = frame,
                Core = start,
                B = a,
                CoreRadius = coreRadius,
                Burgers = burgers,
                BurgersText = edge ? "a[100]" : "a[001]",
                Nearest = a
            };
            return true;
        }

        DislocationGeometry? geometry =
            DislocationGeometry.TryCreate(
                lattice, edge, IsCubic);
        if (geometry is null)
        {
            block.Diagnostics.Add(
                "Dislocations are drawn in simple cubic, body-centred " +
                "cubic and face-centred cubic cells with one site in " +
                "this version.");
            return false;
        }

        double length = geometry.BurgersLength;
        // The core from the geometry is converted from its frame to Cartesian coordinates, and
        // that point becomes the origin of both the domain and the record.
        if (request.Cells is { } requestedCells)
        {
            block.Domain = new DefectCellDomain(
                lattice,
                requestedCells,
                DefectLattice.FromFrame(
                    geometry.Core, origin, geometry.Frame),
                geometry.Frame);
        }
        if (!TryCoreRadius(
                block, chosen, length, out double lineRadius) ||
            !TryPlaceCore(
                block,
                chosen,
                geometry.ChannelStep,
                hx,
                length,
                out DefectVector coreStart))
        {
            return false;
        }

        placed = new Placed
        {
            Item = item,
            Origin = DefectLattice.FromFrame(
                geometry.Core, origin, geometry.Frame),
            Frame = geometry.Frame,
            Core = coreStart,
            B = length,
            CoreRadius = lineRadius,
            Burgers = geometry.Burgers,
            BurgersText = geometry.BurgersText,
            Geometry = geometry,
            Nearest = geometry.NearestNeighbor
        };
        return true;
    }

    /// <summary>
    /// Converts a point from the item's local frame into the block's frame through Cartesian
    /// coordinates. When origin and frame match exactly, the point is returned unchanged.
    /// </summary>
    private static DefectVector ToBlock(
        DefectBlock block,
        Placed placed,
        DefectVector local)
    {
        if (placed.Origin == block.Origin &&
            placed.Frame.SequenceEqual(block.Frame))
        {
            return local;
        }

        DefectVector cartesian = DefectLattice.FromFrame(
            local, placed.Origin, placed.Frame);
        return DefectLattice.ToFrame(
            cartesian, block.Origin, block.Frame);
    }

    /// <summary>
    /// Fills in Center, Strength and NeighborRadius for one placed item. Strength is the
    /// coefficient Field uses for the point-defect displacement, and a zero strength switches
    /// relaxation off for that item.
    /// </summary>
    private static void Center(
        DefectBlock block,
        DefectLattice lattice,
        Placed placed,
        List<LatticePoint> points,
        DefectVector half,
        double nearest,
        bool relaxVacancy,
        List<DefectVoidSite> voidSites)
    {
        DefectRequest item = placed.Item;
        switch (item.Kind)
        {
            case DefectKind.Vacancy:
                // The requested site, which defaults to the item's origin, is snapped to the index
                // of the closest enumerated point.
                placed.Site = Closest(
                    points,
                    ToBlock(block, placed,
                        item.Site ?? DefectVector.Zero));
                placed.Center = points[placed.Site].Position;
                // The vacancy strength scales with the cube of the nearest-neighbour distance;
                // when relaxation is off it is zero, and Field skips the item.
                placed.Strength = relaxVacancy
                    ? VacancyRelaxation * nearest *
                        nearest * nearest
                    : 0d;
                // A radius of 1.15 nearest-neighbour distances takes in the first shell; for
                // nearest = 2.5 it is 2.875.
                placed.NeighborRadius = 1.15 * nearest;
                return;
            case DefectKind.SubstitutionalLarger:
            case DefectKind.SubstitutionalSmaller:
                placed.Site = Closest(
                    points,
                    ToBlock(block, placed,
                        item.Site ?? DefectVector.Zero));
                placed.Center = points[placed.Site].Position;
                // With r = nearest / 2, the strength equals (ratio - 1) r³. For nearest 2 and
                // ratio 1.1 it is 0.1, so neighbours move outward, and a ratio below 1 pulls them
                // in.
                double radius = nearest / 2d;
                placed.Strength = item.RelaxNeighbours
                    ? (SubstitutionalRatio(item) *
                        radius - radius) * radius * radius
                    : 0d;
                placed.NeighborRadius = 1.15 * nearest;
                return;
            case DefectKind.DumbbellInterstitial:
                placed.Site = Closest(
                    points,
                    ToBlock(block, placed,
                        item.Site ?? DefectVector.Zero));
                placed.Center = points[placed.Site].Position;
                // The dumbbell axis is [100] for face-centred and normalised [110] for
                // body-centred lattices, projected onto the block's three frame axes to give local
                // coordinates.
                DefectVector direction = placed.FaceCentered
                    ? new DefectVector(1d, 0d, 0d)
                    : new DefectVector(1d, 1d, 0d).Normalized();
                DefectVector local = new(
                    direction.Dot(block.Frame[0]),
                    direction.Dot(block.Frame[1]),
                    direction.Dot(block.Frame[2]));
                // Each atom sits half of 0.85 nearest-neighbour distances from the centre; for
                // nearest = 2.5 that is 1.0625, so the pair is 2.125 apart.
                placed.DumbbellHalf = 0.85 * nearest / 2d * local;
                double volume = lattice.Volume /
                    lattice.PositionsPerCell;
                placed.Strength = item.RelaxNeighbours
                    ? DumbbellRelaxationVolume *
                        volume / (4d * System.Math.PI)
                    : 0d;
                placed.NeighborRadius = 1.15 * nearest;
                return;
            case DefectKind.Interstitial:
                // When the void has no listed symmetric copies, the single chosen place is used
                // instead.
                IEnumerable<double[]> positions =
                    placed.Void.AllPositions is
                        { Length: > 0 } all
                        ? all
                        : [placed.Place];
                List<DefectVector> available = VoidOrbit(
                    block,
                    lattice,
                    positions,
                    block.Origin,
                    block.Frame,
                    half);
                // Void sites are added once per void kind, so two interstitials in the same kind
                // of void do not duplicate the list.
                if (!voidSites.Any(v =>
                        v.Kind == placed.Analysis.Kind))
                {
                    voidSites.AddRange(available.Select(
                        s => new DefectVoidSite(
                            placed.Analysis.Kind, s)));
                }
                DefectVector wanted = ToBlock(
                    block, placed,
                    item.VoidSite ?? DefectVector.Zero);
                // The centre snaps to the in-block void copy nearest the requested site, or stays
                // at the requested point when no copy lies in the block.
                placed.Center = available.Count == 0
                    ? wanted
                    : available.MinBy(
                        s => s.DistanceTo(wanted));
                double voidRadius = placed.Analysis.RadiusVoid;
                placed.Strength = item.RelaxNeighbours
                    ? (placed.Radius - voidRadius) *
                        voidRadius * voidRadius
                    : 0d;
                // The last analysis distance plus a 0.001 tolerance sets the neighbour radius,
                // with 1.15 nearest-neighbour distances as the fallback when the list is empty.
                placed.NeighborRadius =
                    (placed.Analysis.Distances.Count > 0
                        ? placed.Analysis.Distances[^1]
                        : 1.15 * nearest) + 0.001;
                return;
        }

        // Dislocation centres are their cores converted into the block frame.
        placed.Center = ToBlock(block, placed, placed.Core);
    }

    /// <summary>
    /// Checks every pair of items and stops at the first clash. Two lines clash when their x and y
    /// agree within 1e-6. Two site defects clash on the same site index, and two non-site defects
    /// clash when their centres are within 1e-6. A line never clashes with a point defect, and a
    /// site defect never clashes with a non-site defect.
    /// </summary>
    private static bool Collisions(
        DefectBlock block, List<Placed> placed)
    {
        for (int i = 0; i < placed.Count; i++)
        {
            for (int j = i + 1; j < placed.Count; j++)
            {
                Placed a = placed[i];
                Placed b = placed[j];
                bool blocked = a.IsLine && b.IsLine
                    ? System.Math.Abs(a.Center.X - b.Center.X) < 1e-6 &&
                      System.Math.Abs(a.Center.Y - b.Center.Y) < 1e-6
                    : !a.IsLine && !b.IsLine &&
                      (a.IsSite && b.IsSite
                          ? a.Site == b.Site
                          : !a.IsSite && !b.IsSite &&
                            a.Center.DistanceTo(b.Center) < 1e-6);
                if (!blocked)
                    continue;
                block.Diagnostics.Add(
                    a.IsLine
                        ? "Two dislocations share one core; move one of them."
                        : "Two defects share one site; place one of them on another site.");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sums displacements at r. Each other point defect with non-zero strength adds strength · d /
    /// |d|³, a magnitude of strength / |d|²; for strength 0.1 at distance 2 that is 0.025. Each
    /// line adds its edge or screw field in the x-y plane relative to its core.
    /// </summary>
    private static DefectVector Field(
        DefectVector r,
        Placed self,
        List<Placed> pointDefects,
        List<Placed> lines,
        double poisson)
    {
        DefectVector displacement = DefectVector.Zero;
        foreach (Placed item in pointDefects)
        {
            if (ReferenceEquals(item, self) || item.Strength == 0d)
                continue;
            DefectVector d = r - item.Center;
            double distance = d.Length;
            // Points closer than MinDistance to a defect centre get no contribution from it, which
            // keeps the 1/|d|² term finite.
            if (distance > MinDistance)
                displacement +=
                    item.Strength / (distance * distance * distance) *
                        d;
        }

        foreach (Placed line in lines)
        {
            double x = r.X - line.Center.X;
            double y = r.Y - line.Center.Y;
            displacement += line.Edge
                ? DefectFields.Edge(
                    x, y, line.B, poisson, line.CoreRadius)
                : DefectFields.Screw(x, y, line.B);
        }

        return displacement;
    }

    /// <summary>
    /// Returns the atom unchanged when there are no lines. Otherwise it adds dilatation summed over
    /// edge lines, which stays NaN when every line is a screw, and the plastic step from
    /// PlasticStep.
    /// </summary>
    private static DefectAtom LineAware(
        DefectAtom atom,
        DefectVector r,
        List<Placed> lines,
        List<DislocationLine> lineList,
        double poisson)
    {
        if (lines.Count == 0)
            return atom;
        double dilatation = double.NaN;
        foreach (Placed line in lines.Where(l => l.Edge))
        {
            double value = DefectFields.EdgeDilatation(
                r.X - line.Center.X,
                r.Y - line.Center.Y,
                line.B,
                poisson,
                line.CoreRadius);
            dilatation = double.IsNaN(dilatation)
                ? value
                : dilatation + value;
        }

        return atom with
        {
            Dilatation = dilatation,
            PlasticDisplacement = PlasticStep(
                lineList, r.X, r.Y),
        };
    }

    /// <summary>
    /// Line cores take precedence. An atom within 2B of any core in the x-y plane is Core;
    /// otherwise it is Neighbor when it lies within any point defect's neighbour radius, and Host
    /// when neither holds.
    /// </summary>
    private static DefectAtomClass HostClass(
        DefectVector r,
        List<Placed> pointDefects,
        List<Placed> lines)
    {
        foreach (Placed line in lines)
        {
            double x = r.X - line.Center.X;
            double y = r.Y - line.Center.Y;
            if (System.Math.Sqrt(x * x + y * y) < 2d * line.B)
                return DefectAtomClass.Core;
        }

        foreach (Placed item in pointDefects)
            if (r.DistanceTo(item.Center) <=
                item.NeighborRadius)
                return DefectAtomClass.Neighbor;
        return DefectAtomClass.Host;
    }

    /// <summary>
    /// Among non-defect atoms above the core, atoms are grouped into rows by y and z rounded to
    /// 1e-4. In each row, the atom whose displaced x (reference plus edge field) lies closest to
    /// the core's x is marked ExtraHalfPlane.
    /// </summary>
    private static void MarkExtraHalfPlaneOf(
        List<DefectAtom> atoms,
        Placed line,
        double poisson)
    {
        Dictionary<(long Y, long Z), (int Row, double X)>
            closest = [];
        for (int i = 0; i < atoms.Count; i++)
        {
            if (atoms[i].Class == DefectAtomClass.Defect)
                continue;
            DefectVector reference = atoms[i].Reference;
            if (reference.Y <= line.Center.Y)
                continue;
            double dx = reference.X - line.Center.X;
            double dy = reference.Y - line.Center.Y;
            DefectVector parent = DefectFields.Edge(
                dx, dy, line.B, poisson, line.CoreRadius);
            double distance = System.Math.Abs(
                reference.X + parent.X -
                line.Center.X);
            (long Y, long Z) key =
                ((long)System.Math.Round(reference.Y * 10000d),
                    (long)System.Math.Round(reference.Z * 10000d));
            // The 1e-12 margin means that on a tie the atom found first keeps the row.
            if (!closest.TryGetValue(key, out var best) ||
                distance < best.X - 1e-12)
                closest[key] = (i, distance);
        }

        foreach ((int Row, double _) in closest.Values)
            atoms[Row] = atoms[Row] with
            {
                Class = DefectAtomClass.ExtraHalfPlane
            };
    }

    /// <summary>
    /// In box mode the block must be at least CircuitHalfSize + 1 cells; half size 3 needs 4 cells.
    /// With a = 4, reach is 12. Lattices with dislocation geometry build the circuit from its
    /// cycles over (2·3 − 1)·4 = 20 units, and other lattices use the square builder.
    /// </summary>
    private static void CombinedCircuit(
        DefectBlock block,
        List<DefectAtom> atoms,
        Placed line,
        List<Placed> lines,
        DefectRequest request,
        double a,
        double h)
    {
        if (request.Cells is null &&
            request.BlockCells < request.CircuitHalfSize + 1)
        {
            CircuitNeedsALargerBlock(block, request);
            return;
        }

        double reach = request.CircuitHalfSize * a;
        DefectVector core = line.Center;
        if (!CircuitFits(core, reach, h, block))
            return;
        string? warning;
        if (line.Geometry is { } geometry)
        {
            double extent =
                (2 * request.CircuitHalfSize - 1) * a;
            block.Circuit = BurgersCircuitBuilder.Build(
                atoms,
                geometry.XCycle,
                CycleCount(extent, geometry.XCycle),
                geometry.YCycle,
                CycleCount(extent, geometry.YCycle),
                geometry.ClosingSteps,
                core,
                out warning);
        }
        else
        {
            block.Circuit = BurgersCircuitBuilder.Build(
                atoms, a,
                request.CircuitHalfSize, core,
                out warning);
        }

        if (warning is not null)
            block.Diagnostics.Add(warning);
        // Another core within reach in both x and y lies inside the square circuit, so its Burgers
        // vector adds to the closure failure.
        if (lines.Any(l => ReferenceEquals(l, line) == false &&
            System.Math.Abs(l.Center.X - core.X) < reach &&
            System.Math.Abs(l.Center.Y - core.Y) < reach))
            block.Diagnostics.Add(
                "The Burgers circuit also encloses another " +
                "dislocation, so its closure failure is the sum " +
                "of their Burgers vectors; move a core or choose " +
                "a smaller circuit.");
    }

    /// <summary>
    /// Adds a vacant-site marker for vacancies and an axis line for dumbbells. The line is drawn
    /// from the centre to twice the atom offset each way, so it extends past both atoms. Lines get
    /// dislocation annotations, and other kinds get none.
    /// </summary>
    private static List<DefectAnnotation> CombinedAnnotations(
        List<Placed> placed,
        double a,
        double h,
        DefectCellDomain? domain = null)
    {
        List<DefectAnnotation> notations = [];
        foreach (Placed item in placed)
        {
            if (item.Item.Kind == DefectKind.Vacancy)
            {
                notations.Add(new DefectAnnotation(
                    DefectAnnotationKind.VacantSite,
                    "vacant-site",
                    [item.Center]));
                continue;
            }

            if (item.Item.Kind == DefectKind.DumbbellInterstitial)
            {
                notations.Add(new DefectAnnotation(
                    DefectAnnotationKind.Line,
                    "dumbbell-axis",
                    [item.Center - 2d * item.DumbbellHalf,
                     item.Center + 2d * item.DumbbellHalf]));
                continue;
            }

            if (!item.IsLine)
                continue;
            notations.AddRange(DislocationAnnotations(
                item.Edge,
                item.Burgers,
                item.BurgersText,
                a,
                h,
                item.Center,
                domain));
        }

        return notations;
    }

    /// <summary>
    /// Chooses the explanatory text per kind; every kind not listed, which here means dislocations,
    /// falls to the Poisson and core radius text.
    /// </summary>
    private static string Illustrative(
        Placed placed,
        DefectRequest request) =>
        placed.Item.Kind switch
        {
            DefectKind.Vacancy =>
                VacancyIllustrative(
                    request.RelaxVacancy),
            DefectKind.SubstitutionalLarger or
                DefectKind.SubstitutionalSmaller =>
                SubstitutionalIllustrative(
                    placed.Item.RelaxNeighbours,
                    SubstitutionalRatio(placed.Item)),
            DefectKind.Interstitial =>
                InterstitialIllustrative(
                    placed.Item.RelaxNeighbours,
                    placed.Analysis.Kind,
                    placed.Analysis.RadiusVoid,
                    placed.Element,
                    placed.Radius),
            DefectKind.DumbbellInterstitial =>
                DumbbellIllustrative(
                    placed.Item.RelaxNeighbours,
                    placed.FaceCentered),
            _ => DislocationIllustrative(
                request.Poisson,
                placed.CoreRadius)
        };

    private static DefectVector[] LineAlongZ(
        DefectCellDomain? domain,
        double x,
        double y,
        double hz)
    {
        // With a domain, the line along z is clipped to where it crosses the domain; without one,
        // or when it misses, it spans -hz to hz.
        if (domain?.LineRange(
                new DefectVector(x, y, 0d),
                new DefectVector(0d, 0d, 1d),
                out double low,
                out double high) == true)
        {
            return
            [
                new DefectVector(x, y, low),
                new DefectVector(x, y, high)
            ];
        }

        return
        [
            new DefectVector(x, y, -hz),
            new DefectVector(x, y, hz)
        ];
    }

    /// <summary>
    /// Returns the section of the plane y = height, taken from the domain when one exists and
    /// otherwise the box rectangle in x and z.
    /// </summary>
    private static IReadOnlyList<DefectVector> Rectangle(
        double height,
        double hx,
        double hz,
        DefectCellDomain? domain) =>
        domain?.PlanePolygon(height) ??
        [
            new DefectVector(-hx, height, -hz),
            new DefectVector(hx, height, -hz),
            new DefectVector(hx, height, hz),
            new DefectVector(-hx, height, hz)
        ];

    /// <summary>
    /// Clips a polygon between the planes x = low and x = high, one plane at a time, keeping inside
    /// vertices and adding crossing points on edges that cross a plane. A square spanning x from -2
    /// to 2, clipped with low = 0, keeps x from 0 to 2.
    /// </summary>
    private static IReadOnlyList<DefectVector> ClipX(
        IReadOnlyList<DefectVector> polygon,
        double low,
        double high)
    {
        List<DefectVector> Cut(
            IReadOnlyList<DefectVector> from,
            Func<DefectVector, bool> inside,
            double at)
        {
            List<DefectVector> output = [];
            for (int i = 0; i < from.Count; i++)
            {
                DefectVector a = from[i];
                DefectVector b = from[(i + 1) % from.Count];
                bool aIn = inside(a);
                bool bIn = inside(b);
                if (aIn)
                    output.Add(a);
                if (aIn != bIn)
                {
                    // An edge that crosses the plane has endpoints on opposite sides of it, so b.X
                    // differs from a.X and the fraction is finite.
                    double fraction = (at - a.X) / (b.X - a.X);
                    output.Add(a + fraction * (b - a));
                }
            }

            return output;
        }

        List<DefectVector> cut = Cut(
            Cut(polygon, p => p.X >= low, low),
            p => p.X <= high,
            high);
        // Fewer than three vertices cannot enclose an area, so an empty list is returned.
        return cut.Count < 3 ? [] : cut;
    }

    /// <summary>
    /// Returns the x interval where the line y = height, z = 0 crosses the domain, or (0, 0) when
    /// it misses.
    /// </summary>
    private static (double Low, double High) SpanX(
        DefectCellDomain domain,
        double height)
    {
        return domain.LineRange(
            new DefectVector(0d, height, 0d),
            new DefectVector(1d, 0d, 0d),
            out double low,
            out double high)
            ? (low, high)
            : (0d, 0d);
    }

    /// <summary>
    /// Places a layer label half a cell left of the section's leftmost point, or at the block's
    /// left edge when there is no domain or no section.
    /// </summary>
    private static DefectVector LayerLabel(
        DefectCellDomain? domain,
        double height,
        double h,
        double a)
    {
        if (domain is null)
            return new DefectVector(
                -h - a / 2d, height, -h);
        IReadOnlyList<DefectVector> polygon =
            domain.SectionPoints(height);
        return polygon.Count <= 0
            ? new DefectVector(
                -domain.Half.X - a / 2d,
                height,
                -domain.Half.Z)
            : polygon.MinBy(p => p.X) +
                new DefectVector(-a / 2d, 0d, 0d);
    }

    /// <summary>
    /// Takes the larger count on each axis separately; for example, (2, 5, 1) and (3, 1, 4) give
    /// (3, 5, 4).
    /// </summary>
    private static DefectCellCounts Largest(
        DefectCellCounts first,
        DefectCellCounts second)
    {
        return new DefectCellCounts(
            System.Math.Max(first.A, second.A),
            System.Math.Max(first.B, second.B),
            System.Math.Max(first.C, second.C));
    }
}
