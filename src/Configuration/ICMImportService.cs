/*
 * Updates an existing ICM model entity in place from an uploaded zip of CSV files; creating a new
 * model through Import is not supported. Update unzips the upload into a temp folder of its own
 * and parses network.csv into a project. It reads the optional node.csv and link.csv lists as
 * filters and then runs one converter per node type and per link type, each writing converted
 * entities through the import context. The ICMModel, Project and Context properties are shared
 * state: Update sets them before UpdateNodes and UpdateLinks read them, so those two methods only
 * work when called from within Update.
 */
using FendaVia.Influx.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FendaVia.ICM;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.ICM.Configuration;
using FendaVia.Influx.ICM.Configuration.Converter;
using FendaVia.Em2s;
using FendaVia.Influx.ICM.Entities;
using Conduit = FendaVia.ICM.Entities.Conduit;
using FlapValve = FendaVia.ICM.Entities.FlapValve;
using Link = FendaVia.ICM.Entities.Link;
using Manhole = FendaVia.ICM.Entities.Manhole;
using Node = FendaVia.ICM.Entities.Node;
using Orifice = FendaVia.ICM.Entities.Orifice;
using Outfall = FendaVia.ICM.Entities.Outfall;
using Pond = FendaVia.ICM.Entities.Pond;
using Pump = FendaVia.ICM.Entities.Pump;
using Sluice = FendaVia.ICM.Entities.Sluice;
using Storage = FendaVia.ICM.Entities.Storage;
using Weir = FendaVia.ICM.Entities.Weir;
using Globalization = System.Globalization;

namespace FendaVia.Influx.ICM.Configuration
{
    /// <summary>
    /// Entry point for ICM network uploads; every converter call reads the model, project and
    /// context stored on the instance, so one instance should not run two updates at the same time.
    /// </summary>
    public class ICMImportService : IICMImportService
    {
        public ICMImportService()
            { }

        /// <summary>
        /// The model being updated, looked up by id in Update; also the owner passed to each
        /// converter.
        /// </summary>
        public ICMModel ICMModel { get; set; }

        /// <summary>
        /// Network parsed from network.csv during Update; the converters read node and link records
        /// from it.
        /// </summary>
        ICMProject Project { get; set; }

        /// <summary>
        /// Import context captured in Update so the private converter methods can pass it to
        /// Process.
        /// </summary>
        IConfigurationImportContext Context { get; set; }


        /// <summary>
        /// Always throws, so an ICM model can only be changed through Update on an existing entity.
        /// </summary>
        public void Import(IConfigurationImportContext context, byte[] fileContent)
        {
            throw new NotSupportedException();
        }

        public void Update(IConfigurationImportContext context, Guid entityTargetId, byte[] fileContent)
        {

            Context = context;

            // Single throws unless exactly one ICMModel carries this id; that exception happens
            // before the try block, so it is not wrapped in the NoUpdated message.
            ICMModel = context.AllEntities.OfType<ICMModel>().Single(e => e.Id == entityTargetId);

            if(ICMModel!=null)
            {
                IEnumerable<string> filesInZip = null;
                // A new GUID per call gives each update a separate folder under ICM_Temp, so
                // parallel uploads never overwrite each other's extracted files.
                var tempFolder = Path.Combine(InfluxEnvironment.TempDirectory, "ICM_Temp", Guid.NewGuid().ToString());

                // Create a temp folder of its own for this update to unzip the files
                Directory.CreateDirectory(tempFolder);

                // Any exception in this block, including the FiltersNotFound and
                // ProjectionRequired ones, is rethrown as a NotSupportedException whose text is
                // NoUpdated formatted with the original message; the finally block still cleans
                // up.
                try
                {
                    // The zip is written inside this update's own temp folder.
                    var tempFileName = Path.Combine(tempFolder, $"{Guid.NewGuid()}.zip");

                    File.WriteAllBytes(tempFileName, fileContent);

                    // The returned paths are used both to locate the CSV files and, in finally, to
                    // delete them.
                    filesInZip = ZipHelper.UnZipFile(tempFileName, tempFolder);

                    var filesToRead = filesInZip.Select(file => new FileInfo(file));

                    // Currently we only support a zip file with network.csv, node.csv and link.csv
                    var nodeFilter = filesToRead.SingleOrDefault(f => f.Name.Equals("node.csv", StringComparison.OrdinalIgnoreCase));
                    // Matching is on the bare file name, so two extracted files with the same name
                    // make SingleOrDefault throw.
                    var linkFilter = filesToRead.SingleOrDefault(f => f.Name.Equals("link.csv", StringComparison.OrdinalIgnoreCase));

                    // Once a model has been filtered, an upload must bring node.csv, link.csv or
                    // both; an unfiltered upload is rejected instead of silently importing the
                    // whole network.
                    if (ICMModel.FilterApplied && linkFilter is null && nodeFilter is null)
                        { throw new NotSupportedException(ICMResources.FiltersNotFound); }

                    // This can only change from false to true, because the check above stops a
                    // filtered model from reaching here with neither filter file.
                    ICMModel.FilterApplied = (nodeFilter is not null || linkFilter is not null);

                    // The node converters need the model's projection for coordinates, so the
                    // update stops before any entity is touched when it is missing.
                    if (ICMModel.Projection == null)
                        { throw new NotSupportedException(ICMResources.ProjectionRequired); }

                    context.ReportMessage(ICMResources.LoadingModel);

                    // If network.csv is absent, nothing is converted or saved and no error is
                    // raised; only the temp cleanup runs.
                    var icmFile = filesToRead.SingleOrDefault(e => e.Name.Equals("network.csv", StringComparison.InvariantCultureIgnoreCase));

                    if (icmFile is not null)
                    {
                        string[] network = File.ReadAllLines(icmFile.FullName);
                        Project = ICMProject.Read(network);

                        var ids = new List<string>();

                        // Stays empty when link.csv is missing and is passed as is to UpdateLinks.
                        string[] linkFilterIds = new string[0];
                        if(linkFilter is not null)
                            linkFilterIds = File.ReadAllLines(linkFilter.FullName);

                        // Without node.csv the node id list stays empty, even when link.csv is
                        // present, so the endpoints of filtered links are added only in this
                        // branch.
                        if (nodeFilter is not null)
                        {
                            ids = File.ReadAllLines(nodeFilter.FullName).ToList();

                            // Add the nodes that don't appear in node.csv but appear in link.csv
                            if (linkFilterIds.Length > 0)
                            {
                                // Picks the project links whose NameId appears among the link.csv
                                // lines, ignoring case.
                                var selectedLinks = Project.Links.Where(e => linkFilterIds.Contains(e.NameId, StringComparison.InvariantCultureIgnoreCase));

                                // Adds both endpoints of each selected link; for example node.csv
                                // [N1] with link L1 from N1 to N2 gives [N1, N2, N1], which
                                // Distinct reduces to [N1, N2].
                                ids.AddRange(selectedLinks.Select(e => e.DownStreamNodeName));
                                ids.AddRange(selectedLinks.Select(e => e.UpStreamNodeName));

                                // Distinct uses the default case-sensitive string comparison, so
                                // N1 and n1 would both remain.
                                ids = ids.Distinct().ToList();
                            }
                        }

                        // Nodes are converted before links, both from the same parsed Project.
                        UpdateNodes(ids.ToArray());
                        UpdateLinks(linkFilterIds);

                        // Stores only the raw network.csv bytes, not the zip or the filter files.
                        ICMModel.FileContent = File.ReadAllBytes(icmFile.FullName);
                        // Formatted with the current culture, so the text of this UTC timestamp
                        // depends on the server's culture settings.
                        ICMModel.ModelVersion = DateTime.UtcNow.ToString(Globalization.CultureInfo.CurrentCulture);
                        // Saves the model itself after all node and link converters have written
                        // their entities.
                        context.UpdateEntity(ICMModel);

                    }
                }
                catch(Exception ex )
                {
                    throw new NotSupportedException(ICMResources.NoUpdated.FormatInvariantCulture(ex.Message));
                }
                finally
                {
                    // Delete unzipped tmp files
                    if (filesInZip is not null)
                    {
                        // Deletes each extracted file that still exists; Directory.Delete below
                        // would remove them as well.
                        foreach (var file in filesInZip)
                        {
                            if (File.Exists(file))
                                File.Delete(file);
                        }
                    }
                    // Removes this update's temp folder with the uploaded zip.
                    Directory.Delete(tempFolder,true);
                }


            }

        }

        /// <summary>
        /// Runs one converter each for manholes, outfalls, storage and ponds, all with the same
        /// field pairs; each Add pairs a property of the parsed ICM record with a property of the
        /// Influx entity, and Process applies the pairs through the context, limited by the node id
        /// filter.
        /// </summary>
        private void UpdateNodes(string[] filter)
        {
            ICMNodeConverter<Manhole, FendaVia.Influx.ICM.Entities.Manhole>.Create(ICMModel, Project, ICMModel.Projection)
              .Add(e => e.NameId, e => e.Name)
              .Add(e => e.CoordinateY, e => e.CoordinateY)
              .Add(e => e.CoordinateX, e => e.CoordinateX)
              .Add(e => e.FloodLevel, e => e.FloodLevel)
              .Add(e => e.GroundLevel, e => e.GroundLevel)
              .Add(e => e.ChamberFloor, e => e.ChamberFloor)
              .Add(e => e.ChamberRoof, e => e.ChamberRoof)
              .Add(e => e.Type, e => e.Type)
              .Process(Context, filter);

            ICMNodeConverter<Outfall, FendaVia.Influx.ICM.Entities.Outfall>.Create(ICMModel, Project, ICMModel.Projection)
              .Add(e => e.NameId, e => e.Name)
              .Add(e => e.CoordinateY, e => e.CoordinateY)
              .Add(e => e.CoordinateX, e => e.CoordinateX)
              .Add(e => e.FloodLevel, e => e.FloodLevel)
              .Add(e => e.GroundLevel, e => e.GroundLevel)
              .Add(e => e.ChamberFloor, e => e.ChamberFloor)
              .Add(e => e.ChamberRoof, e => e.ChamberRoof)
              .Add(e => e.Type, e => e.Type)
              .Process(Context, filter);

            ICMNodeConverter<Storage, FendaVia.Influx.ICM.Entities.Storage>.Create(ICMModel, Project, ICMModel.Projection)
              .Add(e => e.NameId, e => e.Name)
              .Add(e => e.CoordinateY, e => e.CoordinateY)
              .Add(e => e.CoordinateX, e => e.CoordinateX)
              .Add(e => e.FloodLevel, e => e.FloodLevel)
              .Add(e => e.GroundLevel, e => e.GroundLevel)
              .Add(e => e.ChamberFloor, e => e.ChamberFloor)
              .Add(e => e.ChamberRoof, e => e.ChamberRoof)
              .Add(e => e.Type, e => e.Type)
              .Process(Context, filter);

            ICMNodeConverter<Pond, FendaVia.Influx.ICM.Entities.Pond>.Create(ICMModel, Project, ICMModel.Projection)
              .Add(e => e.NameId, e => e.Name)
              .Add(e => e.CoordinateY, e => e.CoordinateY)
              .Add(e => e.CoordinateX, e => e.CoordinateX)
              .Add(e => e.FloodLevel, e => e.FloodLevel)
              .Add(e => e.GroundLevel, e => e.GroundLevel)
              .Add(e => e.ChamberFloor, e => e.ChamberFloor)
              .Add(e => e.ChamberRoof, e => e.ChamberRoof)
              .Add(e => e.Type, e => e.Type)
              .Process(Context, filter);

        }

        /// <summary>
        /// Runs one converter each for conduits, flap valves, orifices, pumps, sluices and weirs
        /// with type-specific field pairs; unlike the node converters, Create gets no projection
        /// here.
        /// </summary>
        void UpdateLinks(string[] filter)
        {
            // Conduit's DsStreamInvertLevel is paired with DownStreamInvertLevel on the Influx
            // side, so the names differ.
            ICMLinkConverter<Conduit, FendaVia.Influx.ICM.Entities.Conduit>.Create(ICMModel, Project)
             .Add(e => e.NameId, e => e.Name)
             .Add(e => e.UpStreamNodeName, e => e.UpstreamNodeName)
             .Add(e => e.DownStreamNodeName, e => e.DownstreamNodeName)
             .Add(e => e.Length, e => e.Length)
             .Add(e => e.Height, e => e.Height)
             .Add(e => e.UpStreamInvertLevel, e => e.UpStreamInvertLevel)
             .Add(e => e.DsStreamInvertLevel, e => e.DownStreamInvertLevel)
             .Add(e => e.Type, e => e.Type)
             .Process(Context, filter);

             ICMLinkConverter<FlapValve, FendaVia.Influx.ICM.Entities.FlapValve>.Create(ICMModel, Project)
                .Add(e => e.NameId, e => e.Name)
                .Add(e => e.UpStreamNodeName, e => e.UpstreamNodeName)
                .Add(e => e.DownStreamNodeName, e => e.DownstreamNodeName)
                .Add(e => e.Type, e => e.Type)
                .Process(Context, filter);

             ICMLinkConverter<Orifice, FendaVia.Influx.ICM.Entities.Orifice>.Create(ICMModel, Project)
                .Add(e => e.NameId, e => e.Name)
                .Add(e => e.UpStreamNodeName, e => e.UpstreamNodeName)
                .Add(e => e.DownStreamNodeName, e => e.DownstreamNodeName)
                .Add(e => e.Diameter, e => e.Diameter)
                .Add(e => e.InvertLevel, e => e.InvertLevel)
                .Add(e => e.Type, e => e.Type)
                .Process(Context, filter);

            ICMLinkConverter<Pump, FendaVia.Influx.ICM.Entities.Pump>.Create(ICMModel, Project)
                .Add(e => e.NameId, e => e.Name)
                .Add(e => e.UpStreamNodeName, e => e.UpstreamNodeName)
                .Add(e => e.DownStreamNodeName, e => e.DownstreamNodeName)
                .Add(e => e.ThresholdValue, e => e.ThresholdValue)
                .Add(e => e.RatesChangePositive, e => e.RatesChangePositive)
                .Add(e => e.RatesChangeNegative, e => e.RatesChangeNegative)
                .Add(e => e.Type, e => e.Type)
                .Process(Context, filter);

            ICMLinkConverter<Sluice, FendaVia.Influx.ICM.Entities.Sluice>.Create(ICMModel, Project)
                .Add(e => e.NameId, e => e.Name)
                .Add(e => e.UpStreamNodeName, e => e.UpstreamNodeName)
                .Add(e => e.DownStreamNodeName, e => e.DownstreamNodeName)
                .Add(e => e.MinOpening, e => e.MinOpening)
                .Add(e => e.MaxOpening, e => e.MaxOpening)
                .Add(e => e.InvertLevel, e => e.InvertLevel)
                .Add(e => e.InitialValue, e => e.InitialValue)
                .Add(e => e.ThresholdValue, e => e.ThresholdValue)
                .Add(e => e.RatesChangePositive, e => e.RatesChangePositive)
                .Add(e => e.RatesChangeNegative, e => e.RatesChangeNegative)
                .Add(e => e.Type, e => e.Type)
                .Process(Context, filter);

            // For weirs, MaxHeight and MinHeight feed the Influx MaxPosition and MinPosition
            // properties.
            ICMLinkConverter<Weir, FendaVia.Influx.ICM.Entities.Weir>.Create(ICMModel, Project)
                .Add(e => e.NameId, e => e.Name)
                .Add(e => e.UpStreamNodeName, e => e.UpstreamNodeName)
                .Add(e => e.DownStreamNodeName, e => e.DownstreamNodeName)
                .Add(e => e.MaxHeight, e => e.MaxPosition)
                .Add(e => e.MinHeight, e => e.MinPosition)
                .Add(e => e.Crest, e => e.Crest)
                .Add(e => e.ThresholdValue, e => e.ThresholdValue)
                .Add(e => e.RatesChangePositive, e => e.RatesChangePositive)
                .Add(e => e.RatesChangeNegative, e => e.RatesChangeNegative)
                .Add(e => e.Type, e => e.Type)
                .Process(Context, filter);
        }
    }
}
