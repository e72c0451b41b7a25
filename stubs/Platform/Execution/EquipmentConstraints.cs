// Stand-in for the platform's equipment-constraint configuration of a hydraulic model: which
// plant entity (by mnemonic) drives which model link.
using FendaVia.Em2s;

namespace FendaVia.Influx.Model.Hydraulic;

/// <summary>Maps the plant entity with mnemonic PlantEntityMnemonic to model elements.</summary>
public abstract class EquipmentConstraintHydraulicModelMapping
{
    public string PlantEntityMnemonic { get; set; }
}

/// <summary>Maps one plant entity to one model link (ModelEntityIdentifier = the link's unique identifier).</summary>
public class EquipmentConstraintHydraulicSingleElementMapping : EquipmentConstraintHydraulicModelMapping
{
    public string ModelEntityIdentifier { get; set; }
}

/// <summary>Maps one plant pump group to several model links.</summary>
public class EquipmentConstraintPumpGroupControlRuleMapping : EquipmentConstraintHydraulicModelMapping
{
    public List<EquipmentConstraintPumpGroupElement> EquipmentConstraintPumpGroupElements { get; } = new List<EquipmentConstraintPumpGroupElement>();
}

public class EquipmentConstraintPumpGroupElement
{
    public string ModelEntityIdentifier { get; set; }
}

/// <summary>The equipment-constraint mappings of the model whose Id is ModelId.</summary>
public class EquipmentConstraints : EntityBase
{
    public Guid ModelId { get; set; }

    public List<EquipmentConstraintHydraulicSingleElementMapping> EquipmentConstraintHydraulicSingleElementRulesMapping { get; } = new List<EquipmentConstraintHydraulicSingleElementMapping>();

    public List<EquipmentConstraintPumpGroupControlRuleMapping> EquipmentConstraintPumpGroupControlRulesMapping { get; } = new List<EquipmentConstraintPumpGroupControlRuleMapping>();
}
