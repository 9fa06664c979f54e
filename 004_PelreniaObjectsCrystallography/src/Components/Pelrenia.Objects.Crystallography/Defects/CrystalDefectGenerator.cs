/*
 * Builds frame-by-frame animations of two face-centred cubic processes: Shockley partials of one
 * Burgers vector gliding one after another on neighbouring close-packed planes, and deformation
 * twinning drawn as whole {111} layers sliding in turn. Each builder checks the request,
 * enumerates lattice points in a block, and sorts them by layer, then by rounded Z and X. It
 * builds reference atoms and reference bonds once, then loops over frames using the stage schedule
 * from StageSchedule and StageOf, and emits one DefectBlock plus a step text per frame. Every
 * rejection shown adds a diagnostic and returns before the animation's frames are set. The class
 * also holds static compensation-mechanism lists, interstitial radii and an axis frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Pelrenia.Objects.Crystallography.Defects;

public sealed partial class CrystalDefectGenerator : IDefectAnimationGenerator, ICrystalDefectGenerator, IIonicDefectGenerator
{
    /// <summary>
    /// Fills the animation with the successive-partials sequence, or adds a diagnostic and returns,
    /// leaving the animation without frames.
    /// </summary>
    private static void SuccessivePartials(DefectAnimation animation, DefectLattice lattice, DefectAnimationRequest request, CancellationToken cancellationToken)
    {
        DefectRequest block = request.Block;
        // The condition is negated rather than written as two comparisons so that a NaN Poisson
        // ratio is rejected too.
        if (!(block.Poisson > -1 && block.Poisson < 0.5))
        {
            animation.Diagnostics.Add("The partials need a Poisson ratio between -1 and 0.5. Choose a metal or type the value.");
            return;
        }

        // Number of partials, and so of glide planes: 2 for the extrinsic fault, or the requested
        // twin thickness, 3 to 8 inclusive.
        int partials;
        switch (request.Stage)
        {
            case DissociationStage.ExtrinsicFault:
                partials = 2;
                break;
            case DissociationStage.Twin:
                if (request.TwinLayers < 3 || request.TwinLayers > 8)
                {
                    animation.Diagnostics.Add(string.Format(CultureInfo.InvariantCulture, "The twin has {0} layers. Choose a twin of {1} to {2} layers.", request.TwinLayers, 3, 8));
                    return;
                }
                partials = request.TwinLayers;
                break;
            default:
                animation.Diagnostics.Add("This stage of the dissociation is not available.");
                return;
        }

        double a = lattice.A;
        var stacking = new CloseStacking(a);
        double spacing = stacking.Spacing;
        // Full lattice Burgers length a/√2; it is also the default core radius and the
        // nearest-neighbour distance.
        double burgers = a / System.Math.Sqrt(2);
        // Length of an a/6<112> Shockley partial. It sets the core radius for classification and
        // the tolerance for layer letters.
        double partialLength = a / System.Math.Sqrt(6);
        // Glide planes are numbered first to first+partials-1, roughly centred on y = 0; e.g. 2
        // partials give -1 and 0, and 5 give -2 to 2.
        int first = -(partials / 2);
        // Distance from y = 0 to the farthest glide plane in spacings: max(1, 0) = 1 for 2
        // partials, max(2, 2) = 2 for 5.
        double reach = System.Math.Max(-first, first + partials - 1) * spacing;
        // Half-spacing offset of the first site. It is undone again when layers are assigned from
        // Y.
        var siteLocal = new DefectVector(0, -spacing / 2, 0);
        DefectVector site = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());
        DefectVector origin = DefectLattice.FromFrame(-siteLocal, site, CloseStacking.Frame);

        DefectCellDomain domain = null;
        DefectCellCounts cells = block.Cells;
        double halfX, halfZ;
        // With explicit cell counts the block must already reach two lattice parameters past the
        // outermost glide plane along y. Otherwise the request is refused, with the required
        // counts reported.
        if (cells is not null)
        {
            domain = new DefectCellDomain(lattice, cells, origin, CloseStacking.Frame);
            DefectCellCounts needed = domain.Needed(new DefectVector(0, 1, 0), reach + 2 * a);
            if (needed != cells)
            {
                animation.Diagnostics.Add(BlockTooSmall(string.Format(CultureInfo.InvariantCulture, "{0} partials on neighbouring (111) planes with two cells above and below", partials), cells, needed));
                return;
            }
            halfX = domain.Half.X;
            halfZ = domain.Half.Z;
        }
        else
        {
            // Without cell counts the half-width grows to fit the planes, and the same halfX is
            // used as the y half-extent in the enumeration below.
            halfX = System.Math.Max(block.BlockCells * a, reach + 2 * a);
            halfZ = a * System.Math.Sqrt(6) / 4;
        }

        var enumeration = new DefectBlock();
        if (!TryEnumerate(enumeration, lattice, block, origin, CloseStacking.Frame, new DefectVector(halfX, halfX, halfZ), out List<LatticePoint> points))
        {
            animation.Diagnostics.AddRange(enumeration.Diagnostics);
            return;
        }

        int frames = request.Frames;
        // An empty schedule means the frame count cannot give every partial its own stage.
        int[] stageEnds = StageSchedule(frames, partials);
        if (stageEnds.Length == 0)
        {
            TooFewFramesForStages(animation, partials);
            return;
        }
        // The product is taken in long so a large block times many frames cannot overflow int
        // before the limit check.
        if (request.MaxAtomFrames is long maxAtomFrames && (long)points.Count * frames > maxAtomFrames)
        {
            TooManyAtomFrames(animation, points.Count, frames, maxAtomFrames);
            return;
        }

        // Rounding to 6 decimals keeps floating-point noise from reordering atoms of equal Z or X.
        // The layer-major order is what LayerBonds relies on to stop its inner loop early.
        List<(string Element, DefectVector Position, int Layer)> sorted = points
            .Select(p => (p.Element, p.Position, Layer: stacking.LayerOf(p.Position.Y - siteLocal.Y)))
            .OrderBy(t => t.Layer)
            .ThenBy(t => System.Math.Round(t.Position.Z, 6))
            .ThenBy(t => System.Math.Round(t.Position.X, 6))
            .ToList();
        // Layers are stored relative to the lowest one so the first layer is 0; adding bottom back
        // restores the absolute index used against first and stage.
        int bottom = sorted[0].Layer;

        double poisson = block.Poisson;
        // A missing or non-positive core radius falls back to the full Burgers length.
        double coreRadius = block.CoreRadius is double radius && radius > 0 ? radius : burgers;
        double screw = a / (2 * System.Math.Sqrt(6));
        // Partial Burgers vector: edge part a/(2√2) along x, screw part a/(2√6) along z. Its
        // length is √(a²/8 + a²/24) = a/√6, equal to partialLength.
        var slip = new DefectVector(burgers / 2, 0, screw);
        double nearest = a / System.Math.Sqrt(2);
        bool twin = request.Stage == DissociationStage.Twin;
        string illustrative = SuccessivePartialsIllustrative(poisson, halfX, coreRadius);

        List<DefectAtom> reference = sorted
            .Select(t => new DefectAtom(t.Element, t.Position, t.Position, DefectAtomClass.Host) { Layer = t.Layer - bottom })
            .ToList();
        // Bonds of the undisplaced crystal, kept for every frame. Atom order is the same in
        // reference and in each frame, so bond indices line up.
        IReadOnlyList<(int, int)> referenceBonds = LayerBonds(reference, nearest, x => x.Reference);

        var blocks = new List<DefectBlock>(frames);
        var stepTexts = new List<string>(frames);
        var corePositions = new List<double>(frames);
        for (int frame = 0; frame < frames; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (int stage, double fraction) = StageOf(stageEnds, frame);
            // The core sweeps linearly from the left face to the right face within a stage;
            // fraction 0 gives -halfX, 0.5 gives 0, and 1 gives halfX.
            double coreX = -halfX + 2 * halfX * fraction;
            // The current glide plane is the stage-th plane above first.
            double planeY = (first + stage) * spacing;
            bool inside = coreX > -halfX && coreX < halfX;
            bool moving = fraction > 0;
            // A uniform shift subtracted while a partial moves. It falls from half of slip at
            // fraction 0 to zero at fraction 1.
            DefectVector offset = (halfX - coreX) / (4 * halfX) * slip;
            // Equals fraction times slip: the block-averaged slip already left behind by the
            // moving partial.
            DefectVector behind = (coreX + halfX) / (2 * halfX) * slip;

            var atoms = new List<DefectAtom>(reference.Count);
            foreach (DefectAtom atom in reference)
            {
                DefectVector position = atom.Reference;
                int layer = atom.Layer + bottom;
                // Number of completed partials below this layer, from 0 for layers at or below
                // first up to stage.
                int slipped = System.Math.Clamp(layer - first, 0, stage);
                double y = position.Y - planeY;
                DefectVector displacement = slipped * slip;
                // Only a partial that has entered the block adds an elastic field. Edge x and y
                // come from the edge solution with half the full Burgers length, and z comes from
                // the screw solution.
                if (moving)
                {
                    DefectVector edge = DefectFields.SlabEdge(position.X, y, coreX, halfX, burgers / 2, poisson, coreRadius);
                    DefectVector screwField = DefectFields.SlabScrew(position.X, y, coreX, halfX, screw);
                    displacement += new DefectVector(edge.X, edge.Y, screwField.Z) - offset;
                }

                bool above = layer > first + stage;
                // Plastic displacement counts completed slips, plus the averaged partial slip for
                // layers above the current plane.
                DefectVector plastic = slipped * slip + (above ? behind : DefectVector.Zero);
                // Slipped status of the glide planes just below and just above this layer. Where
                // they differ the layer borders a fault: after one completed partial, layers first
                // and first+1 both differ, giving the two fault layers of ...ABCACABC....
                bool belowSlipped = Slipped(layer - 1 - first, stage, position.X, coreX, fraction);
                bool ownSlipped = Slipped(layer - first, stage, position.X, coreX, fraction);
                double dx = position.X - coreX;
                // Core takes precedence: atoms within two partial lengths of a core line that lies
                // inside the block. In the twin stage, atoms with a slipped plane below and no
                // fault are marked twinned; the rest are parent.
                DefectAtomClass atomClass = inside && System.Math.Sqrt(dx * dx + y * y) < 2 * partialLength
                    ? DefectAtomClass.Core
                    : belowSlipped != ownSlipped
                        ? DefectAtomClass.StackingFault
                        : !twin
                            ? DefectAtomClass.Host
                            : belowSlipped ? DefectAtomClass.Twinned : DefectAtomClass.Parent;

                atoms.Add(atom with
                {
                    Position = position + displacement,
                    Class = atomClass,
                    Dilatation = moving ? DefectFields.SlabEdgeDilatation(position.X, y, coreX, halfX, burgers / 2, poisson, coreRadius) : 0,
                    PlasticDisplacement = plastic,
                });
            }

            bool last = frame == frames - 1;
            blocks.Add(new DefectBlock
            {
                Origin = origin,
                Frame = CloseStacking.Frame,
                NearestNeighborDistance = nearest,
                Core = new DefectVector(coreX, planeY, 0),
                Burgers = slip,
                BurgersText = "a/6[1-21]",
                DisplacementField = true,
                Atoms = atoms,
                Layers = CloseStacking.LayersBy(atoms, p => stacking.NearestLetter(p, partialLength)),
                Bonds = LayerBonds(atoms, nearest, x => x.Position),
                ReferenceBonds = referenceBonds,
                Annotations = SuccessivePartialsAnnotations(atoms, stacking, siteLocal, a, spacing, partialLength, halfX, halfZ, first, partials, stage, coreX, slip, last, twin, domain),
                Illustrative = illustrative,
            });
            // The step text receives a 1-based partial index.
            stepTexts.Add(SuccessivePartialsStepText(frame, last, stage + 1, fraction, partials));
            corePositions.Add(coreX);
        }

        animation.Frames = blocks;
        animation.StepTexts = stepTexts;
        animation.CorePositions = corePositions;
        animation.StageEnds = stageEnds;
        animation.Illustrative = illustrative;
    }

    /// <summary>
    /// Index counts glide planes from first. Negative indices are never slipped, and planes below
    /// the current stage always are. The current plane is slipped only left of the moving core, and
    /// only once it has started (fraction &gt; 0).
    /// </summary>
    private static bool Slipped(int index, int stage, double x, double coreX, double fraction)
    {
        return index >= 0 && (index < stage || index == stage && fraction > 0 && x < coreX);
    }

    /// <summary>
    /// Builds this frame's overlays: glide plane, fault ribbons, the partial line, the Burgers
    /// arrow, layer letters and, on the last frame, the fault or twin planes.
    /// </summary>
    private static List<DefectAnnotation> SuccessivePartialsAnnotations(List<DefectAtom> atoms, CloseStacking stacking, DefectVector siteLocal, double a, double spacing, double partialLength, double halfX, double halfZ, int first, int partials, int stage, double coreX, DefectVector slip, bool last, bool twin, DefectCellDomain domain = null)
    {
        double glideY = (first + stage) * spacing;
        var annotations = new List<DefectAnnotation>
        {
            new DefectAnnotation(DefectAnnotationKind.Polygon, "glide-plane", Rectangle(glideY, halfX, halfZ, domain), null),
        };

        // One ribbon per plane swept so far. Completed planes span the full width, and the current
        // plane ends at the core.
        for (int i = 0; i <= stage; i++)
        {
            double planeY = (first + i) * spacing;
            double end = i < stage ? halfX : coreX;
            // At fraction 0 the ribbon would have zero width, so it is skipped.
            if (end > -halfX)
            {
                IReadOnlyList<DefectVector> ribbon;
                if (domain != null)
                {
                    // With a cell domain the ribbon is the domain's section at that height clipped
                    // in x; otherwise it is a plain rectangle.
                    ribbon = ClipX(domain.PlanePolygon(planeY), -halfX, end);
                }
                else
                {
                    ribbon =
                    [
                        new DefectVector(-halfX, planeY, -halfZ),
                        new DefectVector(end, planeY, -halfZ),
                        new DefectVector(end, planeY, halfZ),
                        new DefectVector(-halfX, planeY, halfZ),
                    ];
                }
                annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polygon, "fault-ribbon", ribbon, null));
            }
        }

        // The line and its label are drawn only while the core is strictly inside the block;
        // line[1] anchors the label.
        if (coreX > -halfX && coreX < halfX)
        {
            DefectVector[] line = LineAlongZ(domain, coreX, glideY, halfZ);
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Line, "partial-dislocation", line, null));
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "dislocation-label", [line[1]], "b_p"));
        }

        // The arrow sits half a lattice parameter below the block and is centred on x = 0 by
        // starting at minus half its x extent.
        var arrowStart = new DefectVector(-slip.X / 2, -(domain != null ? domain.Half.Y : halfX) - a / 2, 0);
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Arrow, "partial-burgers", [arrowStart, arrowStart + slip], null));
        annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "partial-burgers", [arrowStart + slip + new DefectVector(a / 4, 0, 0)], "b_p = a/6[1-21]"));

        // Layer letters go just inside both x edges, using the domain's span at height 0 when a
        // domain exists.
        double left, right;
        if (domain != null)
        {
            (left, right) = SpanX(domain, 0);
        }
        else
        {
            left = -halfX;
            right = halfX;
        }
        AddLayerLetters(annotations, atoms, stacking, siteLocal, left + a, a, halfZ + a / 2, partialLength, left - a / 2);
        AddLayerLetters(annotations, atoms, stacking, siteLocal, right - a, a, halfZ + a / 2, partialLength, right + a / 2);

        if (last && twin)
        {
            // The final twin is bounded by two planes, half a spacing below plane first and half a
            // spacing below plane first+partials.
            foreach (int plane in new[] { first, first + partials })
            {
                double twinY = (plane - 0.5) * spacing;
                annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polygon, "twin-plane", Rectangle(twinY, halfX, halfZ, domain), "Twin plane: the crystal between the two twin planes is the mirror image of the rest"));
            }
        }
        else if (last)
        {
            double faultY = (first + 0.5) * spacing;
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polygon, "fault-plane", Rectangle(faultY, halfX, halfZ, domain), "Extrinsic stacking fault: two neighbouring planes slipped by the same b_p, ...ABCACBCABC..."));
        }

        return annotations;
    }

    /// <summary>
    /// Describes the crystal after done completed partials: 1 gives an intrinsic fault, 2 an
    /// extrinsic fault, and any other count a twin of that many layers.
    /// </summary>
    private static string PartialsState(int done)
    {
        return done switch
        {
            1 => "an intrinsic stacking fault, ...ABCACABC...",
            2 => "an extrinsic stacking fault, ...ABCACBCABC...",
            _ => string.Format(CultureInfo.InvariantCulture, "a twin {0} layers thick between two twin planes", done),
        };
    }

    /// <summary>
    /// Picks the caption: the fixed opening for frame 0, the summary for the last frame, an exit
    /// message once a partial's fraction reaches 1, and otherwise the gliding message.
    /// </summary>
    private static string SuccessivePartialsStepText(int frame, bool last, int index, double fraction, int partials)
    {
        if (frame == 0)
        {
            return "A perfect face-centred cubic crystal. Shockley partials of the same Burgers vector, b_p = a/6[1-21], will glide across the block one after another, each on the (111) plane above the last.";
        }
        if (last)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} partials of the same b_p have glided on {0} neighbouring (111) planes: the crystal holds {1}. The source of the successive partials, the pole mechanism of Cottrell and Bilby, is not modelled.", partials, PartialsState(partials));
        }
        if (fraction >= 1)
        {
            return string.Format(CultureInfo.InvariantCulture, "Partial {0} of {1} has left the block: the crystal holds {2}.", index, partials, PartialsState(index));
        }
        return string.Format(CultureInfo.InvariantCulture, "Partial {0} of {1} glides across the block on the next (111) plane; behind it the crystal above has slipped by b_p once more, and it leaves {2}.", index, partials, PartialsState(index));
    }

    private static string SuccessivePartialsIllustrative(double poisson, double halfX, double coreRadius)
    {
        // Invariant culture keeps the decimal point fixed. The Poisson ratio is shown to two
        // decimals, the half-width to one and the core radius to two.
        return string.Format(CultureInfo.InvariantCulture, "Illustrative: isotropic linear elasticity with Poisson ratio {0:0.00}, in a block with free faces at x = ±{1:0.0} Å (image dislocations); within {2:0.00} Å of the line the field keeps its value at that radius, because the core is not modelled. Shockley partials of the same Burgers vector b_p = a/6[1-21] glide across the whole block one after another, each on the (111) plane above the last, and a partial that has left the block leaves the crystal above its plane slipped by b_p, with no strain. The paths are given, not computed from the forces between the lines. The source of the successive partials, the pole mechanism of Cottrell and Bilby (Philosophical Magazine, 1951), is not modelled (Hull and Bacon, Introduction to Dislocations, chapter 5; Christian and Mahajan, Progress in Materials Science 39, 1995).", poisson, halfX, coreRadius);
    }

    /// <summary>
    /// Fills the animation with layer-by-layer shear twinning about a fixed twin plane. Unlike the
    /// partials, it needs no Poisson ratio.
    /// </summary>
    private static void ShearTwinning(DefectAnimation animation, DefectLattice lattice, DefectAnimationRequest request, CancellationToken cancellationToken)
    {
        // Layers above index -1 are sheared and the rest stay as parent.
        const int twinPlane = -1;
        DefectRequest block = request.Block;
        double a = lattice.A;
        var stacking = new CloseStacking(a);
        double spacing = stacking.Spacing;
        // The same half-width is used for all three axes of the enumeration.
        double half = block.BlockCells * a;
        DefectVector origin = lattice.ToCartesian(lattice.Sites[0].Positions[0].ToArray());

        DefectCellCounts cells = block.Cells;
        if (cells is not null)
        {
            // Explicit cell counts must reach three spacings from the twin plane along y, or the
            // request is refused.
            DefectCellCounts needed = new DefectCellDomain(lattice, cells, origin, CloseStacking.Frame).Needed(new DefectVector(0, 1, 0), 3 * spacing);
            if (needed != cells)
            {
                animation.Diagnostics.Add(BlockTooSmall("a twin plane with two {111} layers above and below it", cells, needed));
                return;
            }
        }

        var enumeration = new DefectBlock();
        if (!TryEnumerate(enumeration, lattice, block, origin, CloseStacking.Frame, new DefectVector(half, half, half), out List<LatticePoint> points))
        {
            animation.Diagnostics.AddRange(enumeration.Diagnostics);
            return;
        }

        // Here layers come straight from Y, without the half-spacing offset used by the partials.
        List<(string Element, DefectVector Position, int Layer)> sorted = points
            .Select(p => (p.Element, p.Position, Layer: stacking.LayerOf(p.Position.Y)))
            .OrderBy(t => t.Layer)
            .ThenBy(t => System.Math.Round(t.Position.Z, 6))
            .ThenBy(t => System.Math.Round(t.Position.X, 6))
            .ToList();
        int bottom = sorted[0].Layer;
        // One stage per layer above the twin plane; e.g. a top layer of 4 gives 5 stages.
        int stages = sorted[sorted.Count - 1].Layer - twinPlane;

        int frames = request.Frames;
        int[] stageEnds = StageSchedule(frames, stages);
        if (stageEnds.Length == 0)
        {
            // The count passed is at least 1, so the message never names zero or fewer stages.
            TooFewFramesForStages(animation, System.Math.Max(stages, 1));
            return;
        }
        if (request.MaxAtomFrames is long maxAtomFrames && (long)sorted.Count * frames > maxAtomFrames)
        {
            TooManyAtomFrames(animation, sorted.Count, frames, maxAtomFrames);
            return;
        }

        // The slide of one layer over the next; its length is also the tolerance for letter
        // matching.
        DefectVector layerSlide = stacking.Slide(0, 1);
        double nearest = a / System.Math.Sqrt(2);
        double planeY = twinPlane * spacing;
        string illustrative = ShearTwinningIllustrative();

        List<DefectAtom> reference = sorted
            .Select(t => new DefectAtom(t.Element, t.Position, t.Position, DefectAtomClass.Host) { Layer = t.Layer - bottom })
            .ToList();
        IReadOnlyList<(int, int)> referenceBonds = LayerBonds(reference, nearest, x => x.Reference);

        var blocks = new List<DefectBlock>(frames);
        var stepTexts = new List<string>(frames);
        for (int frame = 0; frame < frames; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (int stage, double fraction) = StageOf(stageEnds, frame);
            // Continuous number of layers slid so far, e.g. 2.5 halfway through the third stage.
            double moved = stage + fraction;

            var atoms = new List<DefectAtom>(reference.Count);
            foreach (DefectAtom atom in reference)
            {
                int above = atom.Layer + bottom - twinPlane;
                // Shear accumulates with height: a layer k steps above the plane moves min(k,
                // moved) slides. At moved = 2.5, layer 1 moves 1 and layers 3 and up move 2.5,
                // carried along by the sliding layer.
                double shift = above <= 0 ? 0 : System.Math.Min(above, moved);
                atoms.Add(atom with { Position = atom.Reference + shift * layerSlide, PlasticDisplacement = shift * layerSlide });
            }

            IReadOnlyList<StackingLayer> layers = CloseStacking.LayersBy(atoms, p => stacking.NearestLetter(p, layerSlide.Length));
            // Layers whose stacking reads as hcp are marked as stacking fault ahead of any twin
            // classification.
            HashSet<int> hcpLayers = layers.Where(l => l.HcpStacking).Select(l => l.Index).ToHashSet();
            for (int i = 0; i < atoms.Count; i++)
            {
                int above = atoms[i].Layer + bottom - twinPlane;
                // Layers 1 to stage are fully twinned; layer stage+1 counts as twinned once it has
                // started to slide.
                bool twinned = above >= 1 && (above <= stage || above == stage + 1 && fraction > 0);
                atoms[i] = atoms[i] with
                {
                    Class = hcpLayers.Contains(atoms[i].Layer)
                        ? DefectAtomClass.StackingFault
                        : twinned ? DefectAtomClass.Twinned : DefectAtomClass.Parent,
                };
            }

            // Layers counted as completely slid, used to place the upper twin boundary.
            int twinnedLayers = fraction >= 1 ? stage + 1 : stage;
            blocks.Add(new DefectBlock
            {
                Origin = origin,
                Frame = CloseStacking.Frame,
                NearestNeighborDistance = nearest,
                Core = new DefectVector(0, planeY, 0),
                Atoms = atoms,
                Layers = layers,
                Bonds = LayerBonds(atoms, nearest, x => x.Position),
                ReferenceBonds = referenceBonds,
                Annotations = ShearTwinningAnnotations(layers, a, half, spacing, twinPlane, bottom, twinnedLayers, stages, moved, layerSlide, enumeration.Domain),
                Illustrative = illustrative,
                DisplacementField = true,
            });
            stepTexts.Add(ShearTwinningStepText(frame == 0, frame == frames - 1, stage + 1, stages));
        }

        animation.Frames = blocks;
        animation.StepTexts = stepTexts;
        animation.StageEnds = stageEnds;
        animation.Illustrative = illustrative;
    }

    /// <summary>
    /// Lists bonded pairs by index, using positionOf so one routine serves reference and displaced
    /// positions.
    /// </summary>
    private static List<(int, int)> LayerBonds(IReadOnlyList<DefectAtom> atoms, double nearest, Func<DefectAtom, DefectVector> positionOf)
    {
        var bonds = new List<(int, int)>();
        // The length cutoff is 15% above the nearest-neighbour distance, and the per-element
        // criterion is given the same 1.15 factor.
        double cutoff = 1.15 * nearest;
        var criterion = new BondPairCriterion(Pelrenia.Objects.Atoms.BondValenceTable.ForUser(), atoms.Select(atom => atom.Element));
        for (int i = 0; i < atoms.Count; i++)
        {
            // Only pairs in the same or the next layer are tested. This is correct only if atoms
            // are ordered by ascending Layer, which both callers keep.
            for (int j = i + 1; j < atoms.Count && atoms[j].Layer <= atoms[i].Layer + 1; j++)
            {
                double distance = positionOf(atoms[i]).DistanceTo(positionOf(atoms[j]));
                if (distance >= MinDistance && distance <= criterion.MaximumDistance(atoms[i].Element, atoms[j].Element, cutoff, 1.15))
                {
                    bonds.Add((i, j));
                }
            }
        }
        return bonds;
    }

    /// <summary>
    /// Builds the twinning overlays: the fixed twin plane, the moving upper boundary and one letter
    /// per layer.
    /// </summary>
    private static List<DefectAnnotation> ShearTwinningAnnotations(IReadOnlyList<StackingLayer> layers, double a, double half, double spacing, int plane, int bottom, int twinned, int stages, double moved, DefectVector layerSlide, DefectCellDomain domain = null)
    {
        var annotations = new List<DefectAnnotation>
        {
            new DefectAnnotation(DefectAnnotationKind.Polygon, "twin-plane", Square(plane * spacing, half, domain), null),
        };

        // The upper boundary is shown only between the first completed layer and the last. It is
        // shifted by the accumulated slide so it stays with the sheared material.
        if (twinned >= 1 && twinned < stages)
        {
            DefectVector shift = twinned * layerSlide;
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Polygon, "twin-plane", [.. Square((plane + twinned) * spacing, half, domain).Select(p => p + shift)], "The upper twin boundary: it moves up one layer at each step"));
        }

        foreach (StackingLayer layer in layers)
        {
            int above = layer.Index + bottom - plane;
            // Each label moves by the same shear as its layer's atoms, so letters follow the
            // layers.
            DefectVector offset = (above <= 0 ? 0 : System.Math.Min(above, moved)) * layerSlide;
            annotations.Add(new DefectAnnotation(DefectAnnotationKind.Label, "layer", [LayerLabel(domain, layer.Height, half, a) + offset], layer.Letter.ToString()));
        }

        return annotations;
    }

    /// <summary>
    /// Chooses the caption from frame position; middle frames report the 1-based layer out of the
    /// total stages.
    /// </summary>
    private static string ShearTwinningStepText(bool first, bool last, int layer, int stages)
    {
        if (first)
        {
            return "A perfect face-centred cubic crystal under shear. Each {111} layer above the twin plane will slide by a/6<112> over the one below it.";
        }
        if (last)
        {
            return "Every layer above the twin plane has slid by a/6<112> over the one below it: the top part is the mirror image of the bottom part, a twin.";
        }
        return string.Format(CultureInfo.InvariantCulture, "Layer {0} of {1} slides by a/6<112>, and the layers above move with it: the twin grows by one layer.", layer, stages);
    }

    private static string ShearTwinningIllustrative()
    {
        return "Illustrative: deformation twinning drawn as a homogeneous shear, one {111} layer at a time. Each layer above the twin plane slides by a/6<112> over the one below it, a shear of 1/√2, and the sheared part becomes the mirror image of the parent (Christian and Mahajan, Deformation twinning, Progress in Materials Science 39, 1995; Callister, Materials Science and Engineering, chapter 7). In a real crystal the twin grows by the glide of twinning partial dislocations, not by whole layers at once, and no relaxation is drawn.";
    }

    /// <summary>
    /// Three compensation mechanisms, in this order.
    /// </summary>
    private static readonly ChargeCompensation[] AcceptorMechanisms =
    [
        ChargeCompensation.AnionVacancy,
        ChargeCompensation.CationInterstitial,
        ChargeCompensation.Electronic,
    ];

    /// <summary>
    /// Three compensation mechanisms, in this order; electronic appears in all three lists.
    /// </summary>
    private static readonly ChargeCompensation[] DonorMechanisms =
    [
        ChargeCompensation.AnionInterstitial,
        ChargeCompensation.CationVacancy,
        ChargeCompensation.Electronic,
    ];

    /// <summary>
    /// Two compensation mechanisms, in this order.
    /// </summary>
    private static readonly ChargeCompensation[] InterstitialMechanisms =
    [
        ChargeCompensation.CationVacancy,
        ChargeCompensation.Electronic,
    ];

    /// <summary>
    /// Lookup ignores case, so "c" and "C" find the same radius.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> InterstitialRadii = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["C"] = 0.71,
        ["H"] = 0.46,
    };

    /// <summary>
    /// The three Cartesian unit axes in x, y, z order, i.e. an identity frame.
    /// </summary>
    private static readonly IReadOnlyList<DefectVector> CellFrame =
    [
        new DefectVector(1, 0, 0),
        new DefectVector(0, 1, 0),
        new DefectVector(0, 0, 1),
    ];

    private sealed partial record IonicPlacement(KrogerVinkSpecies Species, int Count, IonicSlot Slot, DefectAtomClass? Class);
}
