// Stand-in for the ICM library's network-file reader: parses the network.csv of a network export.
using System.Globalization;
using System.Reflection;
using FendaVia.ICM.Entities;

namespace FendaVia.ICM;

/// <summary>
/// The nodes and links of one network.csv. The first line names a property per column (Type,
/// NameId, ...); each further non-empty line is one object whose Type cell, a NodeType or LinkType
/// name, picks its class. Other non-empty cells set the column's property (numbers in invariant
/// culture); empty cells leave it null.
/// </summary>
public class ICMProject
{
    private static readonly Dictionary<string, Type> Classes = new(StringComparer.OrdinalIgnoreCase)
    {
        [nameof(NodeType.Manhole)] = typeof(Manhole),
        [nameof(NodeType.Outfall)] = typeof(Outfall),
        [nameof(NodeType.Storage)] = typeof(Storage),
        [nameof(NodeType.Pond)] = typeof(Pond),
        [nameof(LinkType.Conduit)] = typeof(Conduit),
        [nameof(LinkType.Flap)] = typeof(FlapValve),
        [nameof(LinkType.Orific)] = typeof(Orifice),
        [nameof(LinkType.VLDOrf)] = typeof(Orifice),
        [nameof(LinkType.FixPmp)] = typeof(Pump),
        [nameof(LinkType.VsPPmp)] = typeof(Pump),
        [nameof(LinkType.RotPmp)] = typeof(Pump),
        [nameof(LinkType.VfdPMp)] = typeof(Pump),
        [nameof(LinkType.ScrPmp)] = typeof(Pump),
        [nameof(LinkType.Sluice)] = typeof(Sluice),
        [nameof(LinkType.VsGate)] = typeof(Sluice),
        [nameof(LinkType.RSGate)] = typeof(Sluice),
        [nameof(LinkType.VrGate)] = typeof(Sluice),
        [nameof(LinkType.Weir)] = typeof(Weir),
        [nameof(LinkType.VcWeir)] = typeof(Weir),
        [nameof(LinkType.VwWeir)] = typeof(Weir),
        [nameof(LinkType.CoWeir)] = typeof(Weir),
        [nameof(LinkType.VnWeir)] = typeof(Weir),
        [nameof(LinkType.TrWeir)] = typeof(Weir),
        [nameof(LinkType.BrWeir)] = typeof(Weir),
    };

    public List<Node> Nodes { get; } = new List<Node>();

    public List<Link> Links { get; } = new List<Link>();

    /// <summary>
    /// Throws FormatException naming the line (1-based) for an unknown type or a malformed number.
    /// A cell in a column that the object's class does not have is skipped.
    /// </summary>
    public static ICMProject Read(string[] lines)
    {
        var project = new ICMProject();
        string[] header = lines[0].Split(',');
        int typeColumn = Array.IndexOf(header, "Type");
        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }

            string[] cells = lines[i].Split(',');
            if (!Classes.TryGetValue(cells[typeColumn], out var type))
            {
                throw new FormatException($"network.csv line {i + 1}: unknown type '{cells[typeColumn]}'.");
            }

            var icm = (ICMObject)Activator.CreateInstance(type);
            for (int c = 0; c < cells.Length; c++)
            {
                PropertyInfo property = type.GetProperty(header[c]);
                if (cells[c].Length > 0 && property != null)
                {
                    property.SetValue(icm, Convert(cells[c], property.PropertyType, i));
                }
            }

            if (icm is Node node)
            {
                project.Nodes.Add(node);
            }
            else
            {
                project.Links.Add((Link)icm);
            }
        }

        return project;
    }

    private static object Convert(string cell, Type type, int line)
    {
        if (type == typeof(string))
        {
            return cell;
        }

        if (type.IsEnum)
        {
            return Enum.Parse(type, cell, ignoreCase: true);
        }

        if (!double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            throw new FormatException($"network.csv line {line + 1}: '{cell}' is not a number.");
        }

        return value;
    }
}
