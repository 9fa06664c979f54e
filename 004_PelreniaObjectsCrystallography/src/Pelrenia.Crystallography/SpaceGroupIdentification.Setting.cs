namespace Pelrenia.Crystallography;

public sealed partial record SpaceGroupIdentification
{
	/// <summary>
	/// The setting a table entry stands for: the origin choice or the axes its Hermann-Mauguin
	/// symbol names after ':', or the unique axis of a monoclinic setting; empty for the only setting.
	/// </summary>
	private static (string Code, string Description) Setting(SpaceGroupInfo sg)
	{
		string hm = sg.HermannMauguin ?? string.Empty;
		int colon = hm.IndexOf(':');
		string code = colon >= 0 ? hm[(colon + 1)..].Trim() : string.Empty;
		if (code.Length > 0)
			return code switch
			{
				"1" => (code, "origin choice 1"),
				"2" => (code, "origin choice 2"),
				"H" => (code, "hexagonal axes"),
				"R" => (code, "rhombohedral axes"),
				_ => (code, code),
			};
		if (sg.Lattice != "Monoclinic")
			return (string.Empty, string.Empty);
		string axis = SGMethods.AxisChoice(sg) switch { 1 => "c", 2 => "a", _ => "b" };
		return (axis, $"unique axis {axis}");
	}
	//	Setting.
}
