/*
 * Builds the frames and captions of a dislocation gliding through a block, and the ionic point
 * defects of a charged lattice. For a glide, GlideCorePath or GlideCorePathTotal gives the line
 * position of every frame. GlideFrameAtoms displaces the lattice points by the elastic field at
 * that position, and GlideAnnotations shifts the marks by the same mean. GlideValleyStepText or
 * GlideStepText picks the caption. GenerateIonic validates the request, reads the charges, derives
 * the ionic host, enumerates the lattice points and dispatches on the defect kind. RelaxByCharge
 * runs last and rewrites the atoms, bonds and text that the defect step left in the block.
 */
using System.Globalization;

using BaseLibrary.Math;

using Pelrenia.Math;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography.Defects;

using Math = System.Math;

/// <summary>Generates illustrative crystal defects in a block.</summary>
public sealed partial class CrystalDefectGenerator :
  IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
  {
  /// <summary>
  /// The atoms of a glide frame with the line at x = <paramref name="xd"/>, without the mean
  /// displacement of the block, which is returned in <paramref name="mean"/>.
  /// </summary>
  private static List<DefectAtom> GlideFrameAtoms(List<LatticePoint> points, bool edge, double b,
    double poisson, double coreRadius, double xd, double? slabHalf, out DefectVector mean) {
    // Both passes need the per-atom displacement and the plastic target, so each is stored before
    // its mean can be known and subtracted.
    var xs = new DefectVector[points.Count];
    var targets = new DefectVector[points.Count];
    var mx = DefectVector.Zero;
    var mt = DefectVector.Zero;
    // The Burgers vector lies along x (the glide direction) for an edge line and along z (the line
    // direction) for a screw line.
    var s = edge ? new DefectVector(b, 0, 0) : new DefectVector(0, 0, b);
    // With a slab, a line at or left of the face x = -half has not yet entered, so every atom
    // stays undisplaced. Without a slab, nothing is frozen.
    var frozen = slabHalf is { } sh0 && xd <= -sh0;
    // Core atoms are marked only while the line is strictly inside the slab, or always when there
    // is no slab.
    var inside = slabHalf is not { } sh1 || xd > -sh1 && xd < sh1;

    for (int i = 0; i < points.Count; i++) {
      var p = points[i].Position;
      // Three field sources: zero while frozen, the slab fields (which take the absolute line
      // position xd), or the infinite-medium fields (which take x relative to the line).
      xs[i] = frozen ? DefectVector.Zero
        : slabHalf is { } sh ? (edge ? DefectFields.SlabEdge(p.X, p.Y, xd, sh, b, poisson, coreRadius)
          : DefectFields.SlabScrew(p.X, p.Y, xd, sh, b))
        : edge ? DefectFields.Edge(p.X - xd, p.Y, b, poisson, coreRadius)
        : DefectFields.Screw(p.X - xd, p.Y, b);
      mx += xs[i];

      // The plastic displacement of the slip step behind the line.
      targets[i] = PlasticStep(p.X - xd, p.Y, s);
      mt += targets[i];
    }

    // Removing the mean displacement keeps the block from drifting across frames. The mean is
    // handed back so that GlideAnnotations can shift its marks by the same amount.
    mean = mx / points.Count;
    var meanTarget = mt / points.Count;
    var atoms = new List<DefectAtom>(points.Count);
    for (int i = 0; i < points.Count; i++) {
      var p = points[i].Position;
      var r = p.X - xd;
      // Core is decided on reference coordinates: within 2b of the line in the xy plane. For
      // example, with b = 1 and the line at xd = 0.5, the point (1.5, 1) is at distance √2 < 2 and
      // counts as core.
      bool core = inside && Math.Sqrt(r * r + p.Y * p.Y) < 2 * b;
      var cls = core ? DefectAtomClass.Core : DefectAtomClass.Perfect;
      // The drawn position is the reference plus the elastic displacement, minus the block mean.
      atoms.Add(new DefectAtom(points[i].Element, p + xs[i] - mean, p, cls) {
        Dilatation = edge
          ? (frozen ? 0 : slabHalf is { } sh ? DefectFields.SlabEdgeDilatation(p.X, p.Y, xd, sh, b, poisson, coreRadius)
            : DefectFields.EdgeDilatation(r, p.Y, b, poisson, coreRadius))
          : double.NaN,
        PlasticDisplacement = targets[i] - meanTarget
      });
    }
    return atoms;
  }

  /// <summary>The marks of a glide frame, in the frame of the line movement.</summary>
  private static List<DefectAnnotation> GlideAnnotations(bool edge, DefectVector burgers,
    string burgersText, double a, double h, double xd, bool last, DefectVector mean,
    DefectCellDomain? domain = null) {
    var annotations = new List<DefectAnnotation>();
    var line = new DefectVector(xd, 0, 0);
    // The dislocation marks are built at the origin. Only the line and its label are then moved to
    // x = xd; the other marks stay put.
    foreach (var an in DislocationAnnotations(edge, burgers, burgersText, a, h, DefectVector.Zero,
      domain)) {
      annotations.Add(an.Role is "dislocation-line" or "dislocation-label"
        ? an with { Points = [.. an.Points.Select(p => p + line)] }
        : an);
    }

    // The applied shear stress: an arrow along the slip direction above the block and one against
    // it below the block.
    var hy = domain?.Half.Y ?? h;
    var hz = domain?.Half.Z ?? h;
    var reach = hy + a;
    // An arrow spans h along x for an edge line and hz along z for a screw line, centred on the
    // block.
    var across = edge ? new DefectVector(h / 2, 0, 0) : new DefectVector(0, 0, hz / 2);
    var above = new DefectVector(0, reach, 0);
    var below = new DefectVector(0, -reach, 0);
    // The label gap puts each τ a quarter cell past the head of its arrow.
    var gap = edge ? new DefectVector(a / 4, 0, 0) : new DefectVector(0, 0, a / 4);
    annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "applied-stress",
      [above - across, above + across]));
    annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "applied-stress",
      [above + across + gap], "τ"));
    annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "applied-stress",
      [below + across, below - across]));
    annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "applied-stress",
      [below - across - gap], "τ"));
    // Only the last frame labels the surface step b: half a cell past the right face for an edge
    // line, past the front face for a screw line.
    if (last) {
      var c = edge ? new DefectVector(h + a / 2, 0, 0) : new DefectVector(0, 0, hz + a / 2);
      annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "slip-step", [c], "b"));
    }

    // Every mark is shifted by the atoms' mean displacement so that marks and atoms stay in
    // register.
    return [.. annotations.Select(an => an with { Points = an.Points.Select(p => p - mean).ToList() })];
  }

  /// <summary>The illustrative text of a glide frame.</summary>
  private static string GlideStepText(bool edge, double xd, double h, bool slab) {
    // A slab counts a line sitting exactly at -h as not yet entered, which matches the frozen test
    // in GlideFrameAtoms. The infinite medium needs it strictly left of -h.
    if (slab ? xd <= -h : xd < -h) {
      return edge
        ? "The shear stress τ pushes the top half along b, and the edge line approaches the block."
        : "The shear stress τ pushes the top half along b, parallel to the line, and the screw line " +
          "approaches the block.";
    }

    // Between the entry test and h the line is inside the block; at or beyond h it has left.
    if (xd < h) {
      return edge
        ? "The edge line glides along b: one row of bonds switches at a time, and the extra " +
          "half-plane moves one column per step."
        : "The screw line glides perpendicular to b: the slipped region behind it grows one column " +
          "at a time.";
    }

    return edge
      ? "The line has left the block: the top half has moved by b over the glide plane, leaving a " +
        "step of b on the surface."
      : "The line has left the block: the top half has moved by b along the line, leaving a step of b " +
        "on the front and back faces.";
  }

  /// <summary>The line positions of the frames of a valley glide across a block of <paramref name="total"/> cells.</summary>
  internal static double[] GlideCorePathTotal(int frames, int total, double a) {
    // An even number of cells puts the glide plane between columns, so the path of total/2 cells
    // on each side applies unchanged.
    if (total % 2 == 0) {
      return GlideCorePath(frames, total / 2, a);
    }

    // An odd number of cells puts a column on the glide plane: the nodes are the columns between
    // the two faces.
    double half = total * a / 2;
    var nodes = new List<double> { -half };
    for (int j = -(total / 2); j <= total / 2; j++) {
      nodes.Add(j * a);
    }
    nodes.Add(half);
    int last = nodes.Count - 1;
    int gaps = frames - 1;
    var cores = new double[frames];
    // When there are at least as many steps as segments, each segment gets reps frames, and the
    // remainder goes to the segments whose midpoints lie nearest the centre. Ties go to the lower
    // index.
    if (gaps >= last) {
      int reps = gaps / last, extra = gaps % last;
      int idx = 0;
      var count = Enumerable.Repeat(reps, last).ToArray();
      foreach (int s in Enumerable.Range(0, last)
        .OrderBy(s => Math.Abs((nodes[s] + nodes[s + 1]) / 2)).ThenBy(s => s).Take(extra)) {
        ++count[s];
      }
      for (int s = 0; s < last; s++) {
        for (int k = 0; k < count[s]; k++) {
          // The frame fraction is remapped so that the line rests for the first quarter of a
          // segment, moves during the middle half and arrives at the end. With count 2, k = 0
          // gives f = 0 (at the node) and k = 1 gives f = 0.5, the smoothstep midpoint.
          double f = Math.Clamp(((double)k / count[s] - 0.25) / 0.5, 0d, 1d);
          cores[idx++] = nodes[s] + (nodes[s + 1] - nodes[s]) * f * f * (3 - 2 * f);
        }
      }
      // The counts add up to frames - 1, so the final slot receives the right face.
      cores[idx] = half;
    } else {
      for (int k = 0; k < frames; k++) {
        // With fewer steps than segments, frames sample the nodes at evenly rounded indices, so
        // the line skips columns.
        cores[k] = nodes[(int)Math.Round((double)k * last / gaps, MidpointRounding.AwayFromZero)];
      }
    }
    return cores;
  }

  /// <summary>
  /// Returns line positions from -cells·a to +cells·a through the 2·cells valley steps, one per
  /// frame. The first and last entries are the two faces.
  /// </summary>
  internal static double[] GlideCorePath(int frames, int cells, double a) {
    int nodes = 2 * cells;
    int last = frames - 1;
    var cores = new double[frames];
    if (last < nodes) {
      for (int k = 0; k < frames; k++) {
        // For example, frames = 5, cells = 4 and a = 1 give round(2k) - 4, that is -4, -2, 0, 2,
        // 4: the line jumps two valleys per step.
        cores[k] = ((int)Math.Round((double)k * nodes / last, MidpointRounding.AwayFromZero) - cells) * a;
      }
      return cores;
    }
    // With more frames than nodes the line rests in each valley for several frames and crosses to
    // the next on a smooth step; the extra frames go to the steps nearest the middle.
    int reps = last / nodes, extra = last % nodes;
    var count = new int[nodes];
    Array.Fill(count, reps);
    // Steps are ranked by the distance of their midpoint s + 0.5 from the centre cells. The extra
    // frames go to the closest ones, lower index first.
    foreach (int s in Enumerable.Range(0, nodes).OrderBy(s => Math.Abs(s + .5 - cells)).ThenBy(s => s).Take(extra)) {
      ++count[s];
    }

    int idx = 0;
    for (int s = 0; s < nodes; s++) {
      for (int k = 0; k < count[s]; k++) {
        // With count 4 the fractions are 0, 0, 0.5 and then 1, so the line rests two frames, is
        // halfway across on the third, and reaches the next valley on the fourth.
        double f = Math.Clamp(((double)k / count[s] - 0.25) / .5, 0, 1);
        // When f reaches 1 the exact next valley is written, so no rounding error remains there.
        cores[idx++] = f >= 1 ? (s + 1 - cells) * a : (s - cells) * a + a * f * f * (3 - 2 * f);
      }
    }
    // The counts sum to frames - 1, so this last index is the exit face at +cells·a.
    cores[idx] = cells * a;
    return cores;
  }

  /// <summary>The illustrative text of a frame in Peierls valley <paramref name="k"/>.</summary>
  private static string GlideValleyStepText(bool edge, double[] cores, int k, double h, double a) {
    double core = cores[k];
    // Positions at or beyond a face get the outside captions, using the slab rule.
    if (core <= -h || core >= h) {
      return GlideStepText(edge, core, h, true);
    }

    // Fewer steps than the 2·round(h/a) columns means the line skips columns. The jump size comes
    // from the previous frame: for example, a change of 2a reads "2 columns".
    if (cores.Length - 1 < 2 * Math.Round(h / a)) {
      int q = (int)Math.Round((core - cores[k - 1]) / a);
      string jump = q == 1 ? "one column" : q.ToString(CultureInfo.InvariantCulture) + " columns";
      return edge
        ? "The line jumps " + jump + " per step, from Peierls valley to Peierls valley, and the extra half-plane with it."
        : "The line jumps " + jump + " per step, from Peierls valley to Peierls valley, and the slipped region behind it grows with it.";
    }

    // A position within 1e-9 of a whole multiple of a counts as resting in a valley. Any other
    // position is mid-crossing.
    if (Math.Abs(core / a - Math.Round(core / a)) < 1e-9) {
      return edge
        ? "The line rests in a Peierls valley, between two columns of atoms; the extra half-plane stays in its column."
        : "The line rests in a Peierls valley, between two columns of atoms; the slipped region behind it stays the same.";
    }

    return "The line crosses a column on its way to the next valley.";
  }

  /// <summary>The illustrative text of a glide frame.</summary>
  private static string GlideIllustrative(double poisson, double coreRadius, bool slab, bool valleys) {
    if (!slab) {
      // The text has no placeholders, so the formatting returns it unchanged.
      return DislocationIllustrative(poisson, coreRadius) + string.Format(CultureInfo.InvariantCulture,
        " The line glides from x = -2h to x = +2h (h the half width of the block) in equal steps, " +
        "and the mean displacement of the block is removed in every frame. Near the faces the line " +
        "still distorts the block, because the field is that of an infinite medium.");
    }

    return DislocationIllustrative(poisson, coreRadius) +
      " The line glides from the face x = -h to the face x = +h (h the half width of the block). The " +
      "faces x = ±h are free surfaces, made by image dislocations at both faces: exact for the screw, " +
      "the usual image approximation for the edge. The block is perfect before the line enters and " +
      "slipped by b, without strain, after it leaves. The elastic shear of the applied stress τ is " +
      "not drawn, and the mean displacement of the block is removed in every frame." +
      (valleys ? " The line rests in each Peierls valley, between two columns of atoms, and crosses " +
        "each column in a smooth transition; the path is drawn, not computed from a Peierls potential." : string.Empty);
  }

  /// <summary>Marks, in each row above the glide plane, the atom nearest the line.</summary>
  private static void MarkExtraHalfPlane(List<DefectAtom> atoms, double coreX) {
    // The default is the plane y = 0 with the half-plane above it.
    MarkExtraHalfPlane(atoms, coreX, 0, true);
  }

  /// <summary>
  /// Marks, in each row above (or below) the plane y = planeY, the atom nearest the line. A
  /// negative edge dislocation is the extra half-plane from below.
  /// </summary>
  private static void MarkExtraHalfPlane(List<DefectAtom> atoms, double coreX, double planeY,
    bool above) {
    // Maps each row, keyed by its reference y and z, to the index of the atom currently nearest
    // the line.
    var byColumn = new Dictionary<(long, long), int>();
    for (int i = 0; i < atoms.Count; i++) {
      var r = atoms[i].Reference;
      // Atoms exactly on the plane belong to neither side and are skipped.
      if (above ? r.Y <= planeY : r.Y >= planeY) {
        continue;
      }

      // Coordinates are rounded to 1e-4 so that atoms of one row with tiny floating differences
      // share a key.
      var key = ((long)Math.Round(r.Y * 1e4), (long)Math.Round(r.Z * 1e4));
      // The drawn x, not the reference, is compared with the line. A candidate that is not closer
      // by more than 1e-12 keeps the earlier atom, so ties go to the lower index.
      if (byColumn.TryGetValue(key, out int previous) &&
          Math.Abs(atoms[i].Position.X - coreX) >= Math.Abs(atoms[previous].Position.X - coreX) - 1e-12) {
        continue;
      }

      byColumn[key] = i;
    }

    // Exactly one atom per row is reclassified, and it is replaced by a copy.
    foreach (int i in byColumn.Values) {
      atoms[i] = atoms[i] with { Class = DefectAtomClass.ExtraHalfPlane };
    }
  }

  /// <inheritdoc />
  public DefectBlock GenerateIonic(ResultsCell cell, IonicDefectRequest request) {
    ArgumentNullException.ThrowIfNull(cell);
    ArgumentNullException.ThrowIfNull(request);
    var block = new DefectBlock();
    // The block size is checked only when no explicit cells are given. An explicit cell list goes
    // through ValidCells instead.
    if (request.Cells is null && (request.BlockCells < 1 || request.BlockCells > MaxBlockCells)) {
      block.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture, "Choose a block of 1 to {0} cells.", MaxBlockCells));
      return block;
    }

    if (!ValidCells(block, request.Cells)) {
      return block;
    }

    // Each step runs only if the previous one succeeded, and each overwrites problem. When host is
    // null, problem therefore holds the message from the step that failed.
    var lattice = DefectLattice.TryCreate(cell, out string? problem);
    IReadOnlyList<IonicSiteCharge>? charges = lattice is null ? null : IonicCharges.TryRead(cell, lattice, request.ChargeOverrides, out problem);
    var host = charges is null ? null : TryHost(lattice!, charges, out problem);
    if (host is null) {
      block.Diagnostics.Add(problem!);
      return block;
    }

    // The block is anchored at the Cartesian position of the first position of the first site.
    var origin = lattice!.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
    block.Cell = lattice.Cell;
    block.LatticeCode = lattice.Code;
    var half = CellHalf(lattice, request.BlockCells);
    // A vacancy request with the same cells, size and atom cap is built so that the shared lattice
    // enumeration can be reused.
    var generator = new DefectRequest(DefectKind.Vacancy) { Cells = request.Cells, BlockCells = request.BlockCells, MaxAtoms = request.MaxAtoms };
    if (!TryEnumerate(block, lattice, generator, origin, CellFrame, half, out var points)) {
      return block;
    }

    // The block lattice's longest side: the real cell's when the block is the real cell.
    half = block.Domain?.Half ?? half;
    // The nearest-neighbour distance sets the bond length, the separation of defects and the scale
    // of the charge relaxation.
    double nearest = NearestNeighbor(points);
    block.NearestNeighborDistance = nearest;

    switch (request.Kind) {
      case IonicDefectKind.Schottky:
        Schottky(block, host, request, points, nearest);
        break;
      case IonicDefectKind.Frenkel or IonicDefectKind.AntiFrenkel:
        Frenkel(block, lattice, cell, host, request, points, nearest, origin, half);
        break;
      case IonicDefectKind.AliovalentSubstitution or IonicDefectKind.AliovalentInterstitial:
        Aliovalent(block, lattice, cell, host, request, points, nearest, origin, half);
        break;
      default:
        block.Diagnostics.Add("This defect is not available.");
        break;
    }

    // Relaxation runs only when the defect step added no diagnostics and produced atoms.
    if (request.RelaxByCharge && block.Diagnostics.Count == 0 && block.Atoms.Count > 0) {
      RelaxByCharge(block, host, nearest);
    }

    return block;
  }

  /// <summary>
  /// Pushes or pulls the ions by the charge of the charged defects: a defect of a sign attracts
  /// the ions of the opposite sign and repels those of its own. The field is the point defect's,
  /// u = C r/r^3.
  /// </summary>
  private static void RelaxByCharge(DefectBlock block, IonicHost host, double nearest) {
    // The charged defects: the defect atoms with an effective charge and the vacant sites whose
    // Kröger-Vink mark carries one.
    var defects = new List<(DefectVector At, int Charge)>();
    foreach (var a in block.Atoms) {
      if (a.Class is DefectAtomClass.Defect or DefectAtomClass.Interstitial or DefectAtomClass.Substitution
          && a.EffectiveCharge != 0) {
        // The position used is the defect atom's drawn position.
        defects.Add((a.Position, a.EffectiveCharge));
      }
    }

    foreach (var an in block.Annotations) {
      // Vacant sites have no atom, so their charge is read from the Kröger-Vink text of their
      // annotation at its first point.
      if (an.Kind == DefectAnnotationKind.VacantSite && an.Text is { } text &&
          EffectiveChargeOf(text) is var eff && eff != 0) {
        defects.Add((an.Points[0], eff));
      }
    }

    if (defects.Count == 0) {
      return;
    }

    // With C = ChargeRelaxation·nearest³, an ion one nearest distance from a defect of charge ±1
    // moves ChargeRelaxation·nearest. The move falls off as 1/d².
    double c = ChargeRelaxation * nearest * nearest * nearest;
    var atoms = new List<DefectAtom>(block.Atoms.Count);
    foreach (var a in block.Atoms) {
      // Defect atoms, and any atoms whose element is not a host species, are copied unchanged.
      if (a.Class is not (DefectAtomClass.Perfect or DefectAtomClass.Neighbor) ||
          host.Of(a.Element) is not { } species) {
        atoms.Add(a);
        continue;
      }

      var move = DefectVector.Zero;
      foreach (var (at, qd) in defects) {
        // r points from the defect to the ion. A positive product of defect charge and ion sign
        // moves the ion away along r (repulsion); a negative product pulls it in.
        var r = a.Reference - at;
        double d = r.Length;
        // Pairs closer than MinDistance are skipped, so a defect that coincides with a site adds
        // nothing.
        if (d > MinDistance) {
          move += c * qd * Math.Sign(species.Charge) / (d * d * d) * r;
        }
      }

      // The new position starts from the reference, so any earlier displacement of this atom is
      // replaced by the charge field alone.
      atoms.Add(a with { Position = a.Reference + move });
    }

    block.Atoms = atoms;
    // Bonds are rebuilt because the positions changed.
    block.Bonds = Bonds(atoms, nearest);
    // If the text ends with the no-relaxation sentence, that sentence is swapped for the
    // relaxation one; otherwise the relaxation sentence is appended.
    block.Illustrative = block.Illustrative.EndsWith(NoRelaxationText, StringComparison.Ordinal)
      ? block.Illustrative[..^NoRelaxationText.Length] + ChargeRelaxationText
      : block.Illustrative + " " + ChargeRelaxationText;
  }

  /// <summary>The algebraic effective charge of a site with Kröger-Vink notation: bullets +1, primes -1.</summary>
  private static int EffectiveChargeOf(string notation) {
    int q = 0;
    for (int i = 0; i < notation.Length; i++) {
      // Each bullet adds one and each apostrophe subtracts one, wherever they appear: for example,
      // two bullets and one prime give +1.
      if (string.CompareOrdinal(notation, i, "•", 0, "•".Length) == 0) {
        ++q;
      }
      else if (notation[i] == '\'') {
        --q;
      }
    }

    return q;
  }

  /// <summary>The ionic species of the cell, or <see langword="null"/> with the problem when the cell is not ionic.</summary>
  private static IonicHost? TryHost(DefectLattice lattice, IReadOnlyList<IonicSiteCharge> charges,
    out string? problem) {
    var elements = new List<string>();
    var perCell = new Dictionary<string, int>();
    var chargeOf = new Dictionary<string, int>();
    for (int s = 0; s < lattice.Sites.Count; s++) {
      var site = lattice.Sites[s];
      var c = charges[s];
      // Every site must carry a nonzero charge. An element may span several sites only if they all
      // share one charge.
      if (c.Charge == 0) {
        problem = string.Format(CultureInfo.InvariantCulture, "The site {0} ({1}) has charge 0: give the charge of the ion.", c.Label, site.Element);
        return null;
      }

      if (chargeOf.TryGetValue(site.Element, out int seen)) {
        if (seen != c.Charge) {
          problem = string.Format(CultureInfo.InvariantCulture, "Ionic defects are drawn in cells where each element has one charge; {0} has {1} and {2}.", site.Element, Signed(seen), Signed(c.Charge));
          return null;
        }

        // Counts of a repeated element add up over its sites.
        perCell[site.Element] += site.Positions.Count;
      }
      else {
        elements.Add(site.Element);
        chargeOf[site.Element] = c.Charge;
        perCell[site.Element] = site.Positions.Count;
      }
    }

    // At least one positive and at least one negative species are required.
    if (!chargeOf.Values.Any(q => q > 0) || !chargeOf.Values.Any(q => q < 0)) {
      problem = "Ionic defects need a cell with a cation and an anion.";
      return null;
    }

    // The formula unit: the counts per cell divided by their greatest common divisor.
    long g = 0;
    // Starting from 0, the first count becomes the divisor. For example, 4 Ca and 8 F per cell
    // give g = 4 and the unit CaF2.
    foreach (int n in perCell.Values) {
      g = Fraction.Gcd(g, n);
    }

    // The order is stable, with cations (false) before anions (true), each group in site order.
    var species = elements
      .OrderBy(e => chargeOf[e] < 0)
      .Select(e => new IonicSpecies(e, chargeOf[e], perCell[e], (int)(perCell[e] / g)))
      .ToArray();
    problem = null;
    return new IonicHost(species, new DefectFormula([.. species.Select(s => (s.Element, s.PerUnit))]), charges);
  }

  /// <summary>
  /// Draws a Schottky defect: removes one formula unit of ions, starting with the cation nearest
  /// the requested site, and marks the vacant sites.
  /// </summary>
  private static void Schottky(DefectBlock block, IonicHost host, IonicDefectRequest request,
    List<LatticePoint> points, double nearest) {
    var terms = new List<ReactionTerm>();
    foreach (var s in host.Species) {
      // Each species contributes PerUnit vacancies whose effective charge is the negative of the
      // ion charge, which keeps the formula unit's removal neutral.
      terms.Add(ReactionTerm.Of(s.PerUnit, KrogerVinkSpecies.Vacancy(s.Element, -s.Charge)));
    }

    var reaction = new DefectReaction(host.Formula, [], terms);
    // If the reaction fails verification, the block is left without atoms.
    if (!Verified(block, reaction)) {
      return;
    }

    var cation = host.Species.First(s => s.Charge > 0);
    // The first removed ion is the first cation species' site nearest the requested site, or
    // nearest the origin when none is given. Its position becomes the defect core.
    int anion = ClosestOf(points, cation.Element, request.Site ?? DefectVector.Zero);
    var core = points[anion].Position;
    var chosen = new List<int> { anion };
    double separation = Separation(request, nearest);
    foreach (var s in host.Species) {
      // That cation already counts as one, so its species needs one fewer. In CaF2 this removes
      // one Ca and then two F.
      int rest = s == cation ? s.PerUnit - 1 : s.PerUnit;
      for (int k = 0; k < rest; k++) {
        int site = PickSite(points, s.Element, chosen, core, separation);
        // A negative index means no further site satisfies the separation, and the defect is
        // abandoned with a diagnostic.
        if (site < 0) {
          TooSmallToSeparate(block, separation);
          return;
        }

        chosen.Add(site);
      }
    }

    var atoms = new List<DefectAtom>(points.Count);
    var removed = new HashSet<int>(chosen);
    for (int i = 0; i < points.Count; i++) {
      if (!removed.Contains(i)) {
        // Every remaining atom passes through Displaced with 0 as its third argument.
        atoms.Add(Displaced(points[i], core, 0, nearest));
      }
    }

    block.Core = core;
    block.Atoms = atoms;
    block.Bonds = Bonds(atoms, nearest);
    block.Annotations = [.. chosen.Select(i => VacancyAnnotation(points[i].Position, host.Of(points[i].Element)))];
    block.Ionic = Summary(reaction, host, [.. host.Species.Select(s => (KrogerVinkSpecies.Vacancy(s.Element, -s.Charge), s.PerUnit))], 0, 0, double.NaN);
    // RelaxByCharge looks for this ending and replaces it when relaxation is requested.
    block.Illustrative = NoRelaxationText;
  }
  }
