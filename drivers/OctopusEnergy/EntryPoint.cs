/*
 * Serves as the assembly's entry point for the driver framework: for each creation request it
 * builds the driver's resources from the creation arguments and constructs the OctopusEnergy
 * entity.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp.Net.Https;
using Zenvatix.Oblavo.OctopusEnergy;

public sealed class EntryPoint : DriverAssemblyEntryPoint
{
public EntryPoint()
{
}


public override DriverController CreateDriverControllerInstance(

    DriverControllerCreationArgs args)
{

    DriverImplementationResources resources = DriverImplementationResources.FromCreationArgs(

        args, typeof(EntryPoint));

    OctopusEnergy driverEntity = new OctopusEnergy(args, resources);

    // The entity is wrapped together with its configuration controller, so the dispatching
    // controller can route both entity calls and configuration requests to the same OctopusEnergy
    // instance.
    return new DispatchingDeviceController(

        new ConfigurableDriverEntity(driverEntity.ControllerId, driverEntity, driverEntity.GetConfigurationController()), args, null);
 

}
}
