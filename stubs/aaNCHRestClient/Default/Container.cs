// Stand-in for the historian's generated REST client (not to be had here): the service context with its entity sets.
using System;
using Microsoft.OData.Client;

namespace aaNCHRestClient.v2.Default
{
    /// <summary>
    /// The REST service (v2) and its entity sets.
    /// </summary>
    public class Container : DataServiceContext
    {
        /// <summary>
        /// Creates a context for the service at <paramref name="serviceRoot"/>.
        /// </summary>
        public Container(Uri serviceRoot) : base(serviceRoot)
        {
        }

        public DataServiceQuery<Tag> Tags => CreateQuery<Tag>("Tags");

        public DataServiceQuery<TagGroup> TagGroups => CreateQuery<TagGroup>("TagGroups");

        public DataServiceQuery<ProcessValue> ProcessValues => CreateQuery<ProcessValue>("ProcessValues");

        public DataServiceQuery<EngineeringUnitDimension> EngineeringUnitDimension => CreateQuery<EngineeringUnitDimension>("EngineeringUnitDimension");

        public DataServiceQuery<EngineeringUnit> EngineeringUnits => CreateQuery<EngineeringUnit>("EngineeringUnits");

        public DataServiceQuery<SystemParameter> SystemParameters => CreateQuery<SystemParameter>("SystemParameters");
    }
}
