using UI.Builder;
using Model;

/// <summary>
/// Implemented per locomotive type to add its own parts UI and equipment checks.
/// </summary>
public interface ILocomotiveCustomization
{
    // Locomotive identification
    string LocomotiveName { get; }
    
    // Check if this customization can handle the given locomotive
    bool CanCustomize(Car car);
    
    // Builds the locomotive-specific parts UI
    void BuildCustomPartsUI(UIPanelBuilder builder, Car car);
    
    // Validation for locomotive-specific equipment dependencies
    void ValidateCustomizations(Car car);
}
