namespace FendaVia.Influx.ICM.Configuration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using FendaVia.Em2s;
    using FendaVia.ICM;
    using FendaVia.Influx.Configuration;
    using FendaVia.Influx.ICM.Entities;

    using ICMObject = FendaVia.ICM.Entities.ICMObject;

    /// <summary>
    /// Syncs one kind of project object into stored entities under a model, copying registered
    /// property pairs by reflection and adding, updating or deleting entities to match.
    /// </summary>
    internal class ICMObjectConverter<TICM, TInflux>
        where TICM : ICMObject
        where TInflux : IICMEntity
    {
        /// <summary>
        /// The properties.
        /// </summary>
        private readonly Dictionary<PropertyInfo, PropertyInfo> properties = new Dictionary<PropertyInfo, PropertyInfo>();

        private ICMModel model;
        private readonly ICMProject project;

        /// <summary>
        /// Initializes a new instance of the <see cref="ICMObjectConverter&lt;TICM, TInflux&gt;"/> class.
        /// </summary>
        private ICMObjectConverter()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ICMObjectConverter&lt;TICM, TInflux&gt;"/> class.
        /// </summary>
        /// <param name="model">
        /// The model.
        /// </param>
        /// <param name="project">
        /// The project.
        /// </param>
        protected ICMObjectConverter(ICMModel model, ICMProject project)
            : this()
        {
            this.model = model;
            this.project = project;
        }

        /// <summary>
        /// Gets the model.
        /// </summary>
        /// <value>
        /// The model.
        /// </value>
        protected ICMModel Model
        {
            get
            {
                return model;
            }

            set
            {
                model = value;
            }
        }

        /// <summary>
        /// The create.
        /// </summary>
        /// <param name="model">
        /// The model.
        /// </param>
        /// <param name="project">
        /// The project.
        /// </param>
        /// <returns>
        /// The <see cref="ICMObjectConverter"/>.
        /// </returns>
        public static ICMObjectConverter<TICM, TInflux> Create(ICMModel model, ICMProject project)
        {
            return new ICMObjectConverter<TICM, TInflux>(model, project);
        }

        /// <summary>
        /// The process entity.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="icm">
        /// The icm.
        /// </param>
        /// <param name="entity">
        /// The entity.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public virtual bool ProcessEntity(IConfigurationImportContext context, TICM icm, TInflux entity)
        {
            return false;
        }

        /// <summary>
        /// Returns a unique name for current ICM object.
        /// </summary>
        /// <param name="icmObject">The ICM object to get the unique name.</param>
        /// <returns>
        /// The unique name.
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// The exception is thrown if a valid name cannot be found.
        /// </exception>
        public virtual string GetUniqueName(TICM icmObject)
        {
            // Null objects and blank names both end in NotSupportedException, so every processed
            // object needs a usable NameId.
            if (icmObject != null && !string.IsNullOrWhiteSpace(icmObject.NameId))
            {
                return icmObject.NameId;
            }

            throw new NotSupportedException(ICMResources.ObjectNotExist.FormatInvariantCulture());
        }

        /// <summary>
        /// Both expressions must be plain member accesses such as x =&gt; x.Name. Anything else
        /// makes the cast null and throws NullReferenceException. Unknown property names and a
        /// second mapping for the same source property are silently ignored.
        /// </summary>
        internal ICMObjectConverter<TICM, TInflux> Add<TPropertyICM, TPropertyI>(
            Expression<Func<TICM, TPropertyICM>> icmExpression,
            Expression<Func<TInflux, TPropertyI>> influxExpression)
        {
            var propertyICM = (icmExpression.Body as MemberExpression).Member.Name;
            var propertyInflux = (influxExpression.Body as MemberExpression).Member.Name;

            var icmObject = typeof(TICM).GetProperty(propertyICM);
            var influx = typeof(TInflux).GetProperty(propertyInflux);

            if (icmObject != null && influx != null && !properties.ContainsKey(icmObject))
            {
                properties.Add(icmObject, influx);
            }

            return this;
        }

        /// <summary>
        /// The process.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="filter">
        /// The filter.
        /// </param>
        internal void Process(IConfigurationImportContext context, string[] filter)
        {
            // Only entities whose parent is this model take part, so entities of other models are
            // never matched or deleted.
            var entities = context.AllEntities.Where(e => e.Parent != null && e.Parent.Id == model.Id).ToList().OfType<TInflux>().ToArray();

            // Links and nodes are merged, and OfType keeps only those matching TICM.
            var icmObjects = project.Links.OfType<TICM>().Union(project.Nodes.OfType<TICM>()).ToList();

            // An empty filter means all objects. A non-empty filter matches NameId exactly and
            // case-sensitively.
            if (filter.Length > 0)
            {
                icmObjects = icmObjects.Where(e => filter.Contains(e.NameId)).ToList();
            }

            context.ReportMessage(ICMResources.DiscoveredElements.FormatCurrentCulture(icmObjects.Count, typeof(TInflux).Name));

            var processedItems = new List<TInflux>();
            foreach (var icm in icmObjects)
            {
                string icmUniqueName = GetUniqueName(icm);
                var related = entities.Where(e => e.UniqueIdentifier == icmUniqueName).ToList();
                // Two stored entities sharing one identifier abort the whole run, including any
                // changes already queued for earlier objects.
                if (related.Count > 1)
                {
                    throw new NotSupportedException(ICMResources.ObjectDuplicated.FormatInvariantCulture(icmUniqueName));
                }

                TInflux entity = default(TInflux);
                bool isNewEntity = false;
                bool resultProcessProperties = false;
                if (related.Count == 0)
                {
                    // New entities get the unique name as both Name and UniqueIdentifier, so later
                    // runs match them by UniqueIdentifier.
                    entity = Activator.CreateInstance<TInflux>();
                    entity.Parent = model;
                    entity.Name = icmUniqueName;
                    entity.UniqueIdentifier = icmUniqueName;
                    isNewEntity = true;
                }
                else
                {
                    entity = related.First();
                }

                // Both steps run for every object, so ProcessProperties is never skipped when
                // ProcessEntity already reported a change.
                var result = ProcessEntity(context, icm, entity);
                var propertiesChanged = ProcessProperties(icm, entity);
                resultProcessProperties = result || propertiesChanged;

                // New entities are only added, never also updated.
                if (isNewEntity)
                {
                    context.AddEntity(entity as EntityBase);
                }
                else if (resultProcessProperties)
                {
                    context.UpdateEntity(entity as EntityBase);
                }

                processedItems.Add(entity);
            }

            // Every model entity not matched above is deleted. With a filter, this includes
            // entities whose objects were filtered out, so a filtered run deletes everything
            // outside the filter.
            foreach (var item in entities
                .Cast<EntityBase>()
                .Where(e => e.Parent.Id == model.Id)
                .ToList()
                .Where(e => !processedItems.Exists(c => c.Id == e.Id)))
            {
                context.DeleteEntity(item);
            }
        }

        internal void Process(IConfigurationImportContext context)
        {
            Process(context, new string[] { });
        }

        private bool ProcessProperties(TICM icm, TInflux entity)
        {
            bool result = false;
            // A null source value is skipped, so it never clears the target.
            foreach (var mapping in properties)
            {
                object targetICMValue = mapping.Key.GetValue(icm, null);
                object targetInFluxValue = mapping.Value.GetValue(entity, null);
                if (targetICMValue != null)
                {
                    // Collections other than string are copied by Clear and Add into the
                    // existing target collection instead of being assigned, and the copy sets
                    // the result flag.
                    if (mapping.Key.PropertyType.GetInterface(typeof(IEnumerable<>).FullName) != null
                        && mapping.Key.PropertyType != typeof(string))
                    {
                        var sourceItems = (IEnumerable)targetICMValue;

                        // Equals on collections usually compares references, so the copy tends
                        // to run every time.
                        if (!targetICMValue.Equals(targetInFluxValue))
                        {
                            object targetValue = mapping.Value.GetValue(entity);
                            mapping.Value.PropertyType.GetMethod("Clear").Invoke(targetValue, new object[] { });
                            foreach (object item in sourceItems)
                            {
                                mapping.Value.PropertyType.GetMethod("Add").Invoke(targetValue, new object[] { item });
                            }

                            result = true;
                        }
                    }
                    else if (!object.Equals(targetICMValue, targetInFluxValue))
                    {
                        mapping.Value.SetValue(entity, targetICMValue, null);
                        result = true;
                    }
                }
            }

            return result;
        }
    }
}
