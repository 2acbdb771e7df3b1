// Replacement for the outside "Steam acf File Reader", which no registry serves: the parsing is handed to ValveKeyValue.
using System.Globalization;
using System.Text;
using ValveKeyValue;

namespace Steam_acf_File_Reader;

public class AcfStruct
{
	public Dictionary<string, AcfStruct> SubACF { get; } = new();
	public Dictionary<string, string> SubItems { get; } = new();
}

public class AcfReader
{
	public AcfStruct ACFFileToStruct(string acfContent)
	{
		using var stream = new MemoryStream(Encoding.UTF8.GetBytes(acfContent));
		var root = new AcfStruct();
		Add(root, KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream));
		return root;
	}

	static void Add(AcfStruct parent, KVObject item)
	{
		if (item.Value.ValueType != KVValueType.Collection)
		{
			parent.SubItems[item.Name] = item.Value.ToString(CultureInfo.InvariantCulture);
			return;
		}

		var child = new AcfStruct();
		foreach (var subItem in item.Children)
		{
			Add(child, subItem);
		}
		parent.SubACF[item.Name] = child;
	}
}
