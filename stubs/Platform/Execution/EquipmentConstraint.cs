// Stand-in for the platform's equipment constraints: planned operations of plant equipment
// (a gate position, a pump state, a level or flow set point) over a period, with a priority.
using FendaVia.Em2s;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Model.Hydraulic;

namespace FendaVia.Influx.EquipmentConstraint;

/// <summary>What a constraint sets; picks the kind of control rule it becomes.</summary>
public enum EquipmentConstraintType
{
    GatePosition,
    PumpState,
    WaterLevel,
    Flow,
}

/// <summary>One constraint: Value of kind Type on the plant entity PlantEntityMnemonic from StartDate to EndDate.</summary>
public class EquipmentConstraintWithBounds : EntityBase
{
    public string PlantEntityMnemonic { get; set; }

    /// <summary>The plant entity (e.g. a Gate) the constraint is about.</summary>
    public EntityBase PlantEntity { get; set; }

    public EquipmentConstraintType Type { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public double Value { get; set; }

    public int Priority { get; set; }
}

public class EquipmentConstraintQuery
{
    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }
}

public interface IEquipmentConstraintManager
{
    IEnumerable<EquipmentConstraintWithBounds> Get(EquipmentConstraintQuery query);
}

/// <summary>What the converter service needs: the run's window, the model's mappings and the constraints to convert.</summary>
public class EquipmentConstraintControlRuleConversionContext
{
    public EquipmentConstraintControlRuleConversionContext(IExecutionEntityStore entityStore, NetworkModel model, DateTime? forecastTime, DateTime startTime, DateTime endTime)
    {
        StartTime = startTime;
        EndTime = endTime;
    }

    public DateTime StartTime { get; }

    public DateTime EndTime { get; }

    public List<EquipmentConstraintHydraulicModelMapping> EquipmentConstraintHydraulicModelMapping { get; } = new List<EquipmentConstraintHydraulicModelMapping>();

    public List<EquipmentConstraintWithBounds> EquipmentConstraints { get; } = new List<EquipmentConstraintWithBounds>();
}

public interface IEquipmentConstraintControlRuleConverterService
{
    IEnumerable<ControlRuleBase> ConvertEquipmentConstraintToControlRule(EquipmentConstraintControlRuleConversionContext context);
}
