/*
 * Updates the target entity in the import context from raw file content.
 */
namespace FendaVia.Influx.ICM.Configuration
{
    using System;
    using FendaVia.Influx.Configuration;

    public interface IICMImportService
    {
        void Update(IConfigurationImportContext context, Guid entityTargetId, byte[] fileContent);
    }
}
