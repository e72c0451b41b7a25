// Stand-in for the platform's hydraulic control rules: one value on one link over one interval.
using FendaVia.Em2s;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Model.Hydraulic;

public abstract class ControlRuleBase
{
    protected ControlRuleBase(string linkId, InfluxPeriodInterval interval, int priority, double value)
    {
        LinkId = linkId;
        StartTime = interval.Start;
        EndTime = interval.End;
        Priority = priority;
        Value = value;
    }

    /// <summary>Unique identifier of the regulated model link.</summary>
    public string LinkId { get; }

    public DateTime StartTime { get; }

    public DateTime EndTime { get; }

    /// <summary>Higher wins when rules of one link overlap (see ControlRuleMergeService).</summary>
    public int Priority { get; }

    public double Value { get; }

    /// <summary>Id of the entity the rule was made from.</summary>
    public Guid? ControlRuleId { get; private set; }

    /// <summary>Plant entity of the equipment constraint the rule was made from.</summary>
    public EntityBase EquipmentConstraintPatrimonialEntity { get; private set; }

    /// <summary>True for a rule made from an equipment constraint (see IsExternal()).</summary>
    public bool FromEquipmentConstraint { get; private set; }

    public ControlRuleBase WithControlRuleEntityId(Guid controlRuleEntityId)
    {
        ControlRuleId = controlRuleEntityId;
        return this;
    }

    /// <summary>Marks the rule as made from an equipment constraint on the given plant entity.</summary>
    public ControlRuleBase WithEquipmentConstraint(EntityBase plantEntity)
    {
        EquipmentConstraintPatrimonialEntity = plantEntity;
        FromEquipmentConstraint = true;
        return this;
    }
}

/// <summary>A flow set point.</summary>
public class FlowControlRule : ControlRuleBase
{
    public FlowControlRule(string linkId, InfluxPeriodInterval interval, int priority, double value)
        : base(linkId, interval, priority, value)
    {
    }
}

/// <summary>A water level set point, measured at a node.</summary>
public class WaterLevelControlRule : ControlRuleBase
{
    public WaterLevelControlRule(string linkId, InfluxPeriodInterval interval, int priority, double value, string nodeId)
        : base(linkId, interval, priority, value)
    {
        NodeId = nodeId;
    }

    public string NodeId { get; }
}

/// <summary>A value applied as it is over time.</summary>
public class TimeControlRule : ControlRuleBase
{
    public TimeControlRule(string linkId, InfluxPeriodInterval interval, int priority, double value)
        : base(linkId, interval, priority, value)
    {
    }
}

/// <summary>A gate position.</summary>
public class GatePositionControlRule : ControlRuleBase
{
    public GatePositionControlRule(string linkId, InfluxPeriodInterval interval, int priority, double value)
        : base(linkId, interval, priority, value)
    {
    }
}

/// <summary>A pump state (value).</summary>
public class PumpStateControlRule : ControlRuleBase
{
    public PumpStateControlRule(string linkId, InfluxPeriodInterval interval, int priority, double value)
        : base(linkId, interval, priority, value)
    {
    }
}
