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
    /// Throws FormatException naming the line (1-based) for an unknown type, an unknown column,
    /// a column the object's class does not have, a malformed number or too many cells.
    /// </summary>
    public static ICMProject Read(string[] lines)
    {
        var project = new ICMProject();
        int first = Array.FindIndex(lines, l => !string.IsNullOrWhiteSpace(l));
        if (first < 0)
        {
            return project;
        }

        string[] header = Split(lines[first]);
        int typeColumn = Array.IndexOf(header, "Type");
        if (typeColumn < 0)
        {
            throw Error(first, "the header has no Type column");
        }

        foreach (var name in header.Where(h => h != "Type"))
        {
            if (!Classes.Values.Any(c => c.GetProperty(name) != null))
            {
                throw Error(first, $"unknown column '{name}'");
            }
        }

        for (int i = first + 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }

            string[] cells = Split(lines[i]);
            if (cells.Length > header.Length)
            {
                throw Error(i, $"{cells.Length} cells for {header.Length} columns");
            }

            string typeName = typeColumn < cells.Length ? cells[typeColumn] : string.Empty;
            if (!Classes.TryGetValue(typeName, out var type))
            {
                throw Error(i, $"unknown type '{typeName}'");
            }

            var icm = (ICMObject)Activator.CreateInstance(type);
            for (int c = 0; c < cells.Length; c++)
            {
                if (cells[c].Length == 0)
                {
                    continue;
                }

                PropertyInfo property = type.GetProperty(header[c]);
                if (property == null)
                {
                    throw Error(i, $"{type.Name} has no property '{header[c]}'");
                }

                property.SetValue(icm, Convert(cells[c], property.PropertyType, i, header[c]));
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

    private static object Convert(string cell, Type type, int line, string column)
    {
        if (type == typeof(string))
        {
            return cell;
        }

        if (type.IsEnum)
        {
            return Enum.Parse(type, Enum.GetNames(type).First(n => n.Equals(cell, StringComparison.OrdinalIgnoreCase)));
        }

        if (!double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            throw Error(line, $"'{cell}' is not a number for {column}");
        }

        return value;
    }

    private static string[] Split(string line)
    {
        return line.TrimStart('\uFEFF').Split(',').Select(c => c.Trim().Trim('"').Trim()).ToArray();
    }

    private static FormatException Error(int index, string reason)
    {
        return new FormatException($"network.csv line {index + 1}: {reason}.");
    }
}
