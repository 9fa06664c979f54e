/*
 * Reads one rigid-body block. The block has a Name parameter, an Origin string property, five
 * single-use child slots and a repeatable list of member images. ProcessChildren sends each child
 * block by its upper-cased class name, either to ProcessSlot or to ProcessMemberImage. Both reuse
 * child objects that already exist by calling Update instead of building new ones. After the
 * children are read, AssignChildrenList trims and publishes the image list. VerifyCountChildren
 * then drops any slot that was not written and reports a missing Origin.
 */
using BaseLibrary;
using BaseLibrary.Numbers;
using BaseLibrary.Text;
using Pelrenia;
using Pelrenia.Enumerators;
using Pelrenia.Objects.Atoms;
using Pelrenia.Objects.Profiles;
using Pelrenia.Results;

namespace Pelrenia.Objects.Crystallography;

public sealed class RigidBody : ObjectBase
{
    /// <summary>
    /// A single parameter group holding one string, which is read back as Name.
    /// </summary>
    private static readonly PropertyType[][] _parametersType =
    [
        [PropertyType.String]
    ];

    private static readonly string[][] _parameterIdentifier =
    [
        ["Name"]
    ];

    private static readonly PropertyType[] _propertiesType =
    [
        PropertyType.String
    ];

    private static readonly string[] _propertyNames =
    [
        "Origin"
    ];

    private List<GroupMemberImage>? _memberImages;

    protected override PropertyType[][] ParametersType => _parametersType;

    protected override string[][] ParametersIdentifier => _parameterIdentifier;

    protected override PropertyType[] PropertiesType => _propertiesType;

    protected override string[] PropertyNames => _propertyNames;

    /// <summary>
    /// Five slots, indexed 0 to 4 in the order Rotation, Shift, Distortion, ReferenceCell and
    /// Members. ProcessChildren and the accessors below rely on these same indices.
    /// </summary>
    protected override int TotalChildren => 5;

    /// <summary>
    /// One child list at index 0, which holds the member images.
    /// </summary>
    protected override int TotalChildrenList => 1;

    public RigidBody(ObjectFields fields) : base(fields) { }

    /// <summary>
    /// Gives an empty string, never null, when there are no parameters or the first value is null.
    /// </summary>
    public string Name => Parameters?.Count > 0 ? Parameters[0].ValueString ?? "" : "";

    public string? Origin => (CountProperties?[0] ?? 0) > 0 ? Properties![0].ValueString : null;

    /// <summary>
    /// When Origin is absent, falls back to the block's own line so a message still has a position.
    /// </summary>
    public int OriginLine => (CountProperties?[0] ?? 0) > 0 ? Properties![0].Line : Line;

    public RigidBodyRotation? Rotation => Children?[0] as RigidBodyRotation;

    public RigidBodyShift? Shift => Children?[1] as RigidBodyShift;

    public RigidBodyDistortion? Distortion => Children?[2] as RigidBodyDistortion;

    public ReferenceCell? ReferenceCell => Children?[3] as ReferenceCell;

    public GroupMembers? Members => Children?[4] as GroupMembers;

    public IReadOnlyList<GroupMemberImage> MemberImages => _memberImages ?? [];

    protected override bool ProcessChildren(ObjectFields field)
    {
        // Class names are matched without regard to case. An unknown class returns false.
        switch (field.ObjectClass.ToUpperInvariant())
        {
            case "ROTATION":
                return ProcessSlot(field, 0, f => new RigidBodyRotation(f));
            case "SHIFT":
                return ProcessSlot(field, 1, f => new RigidBodyShift(f));
            case "DISTORTION":
                return ProcessSlot(field, 2, f => new RigidBodyDistortion(f));
            case "REFERENCECELL":
                return ProcessSlot(field, 3, f => new ReferenceCell(f));
            case "MEMBERS":
                return ProcessSlot(field, 4, f => new GroupMembers(f));
            case "MEMBERIMAGE":
                ProcessMemberImage(field);
                return true;
            default:
                return false;
        }
    }

    private bool ProcessSlot<T>(ObjectFields field, int slot, Func<ObjectFields, T> create) where T : ObjectBase
    {
        // The count is raised before the test. A second ROTATION block takes the count to 2, so
        // error 1160 is written and the first rotation is kept.
        CountChildren![slot]++;
        if (CountChildren[slot] == 1)
        {
            // If the slot already holds an object of the right type, it is updated in place.
            // Otherwise a new object replaces whatever the slot held.
            if (Children![slot] is T existing)
                existing.Update(field);
            else
                Children[slot] = create(field);
        }
        else
        {
            pools.ErrorsWrite(field.Line, 1160, field.ObjectClass, $"{field.ObjectClass} can be written only once in a RigidBody");
        }
        // Returns true even for a duplicate, because the class was still recognised.
        return true;
    }

    private void ProcessMemberImage(ObjectFields field)
    {
        // The post-increment makes index the number of images seen before this one. The third
        // image gets index 2 and updates an existing entry if the list already has three.
        int index = CountChildrenList![0]++;
        if (index < (_memberImages ??= []).Count)
        {
            _memberImages[index].Update(field);
        }
        else
        {
            _memberImages.Add(new GroupMemberImage(field));
        }
    }

    protected override void AssignChildrenList()
    {
        // Drops the entries left over from a longer earlier list. With 5 stored and 3 written,
        // entries 3 and 4 are removed. A list that ends up empty becomes null.
        if (_memberImages?.Count > CountChildrenList![0])
        {
            _memberImages.RemoveRange(CountChildrenList[0], _memberImages.Count - CountChildrenList[0]);
        }
        if (_memberImages?.Count == 0) _memberImages = null;
        ChildrensList![0] = _memberImages?.Cast<ObjectBase>().ToList();
    }

    protected override void VerifyCountChildren()
    {
        for (int i = 0; i < Children?.Length; i++)
        {
            // A slot whose count is 0 was not written this time, so any old child in it is
            // cleared.
            if ((CountChildren![i] == 0) && Children[i] != null)
                Children[i] = null;
        }
        // Skipped when the pools are cancelled. A blank Origin value counts as missing, just as an
        // unassigned one does.
        if (!pools.IsCancel && ((CountProperties?[0] ?? 0) <= 0 || string.IsNullOrWhiteSpace(Properties![0].ValueString)))
        {
            pools.ErrorsWrite(Line, 1143, ObjectClass, $"The Origin property must be assigned in the RigidBody {Name}: the label of the atom the group turns about");
        }
    }
}
