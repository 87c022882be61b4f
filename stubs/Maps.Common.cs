// Stand-in for the host application's SDK (namespaces Maps.Common.*), which can't be had here:
// the service locator, the registry of services, and the conversions between the SDK's quantity types.
using System;
using System.Collections.Generic;
using Rendario.Types;
using Base = Rendario.Applications.Perseus.Base.Types;
using Quantities = Rendario.Common.Quantities;

namespace Maps.Common
{
    public interface IServiceLocator
    {
        T GetService<T>();
    }

    /// <summary>
    /// A plain stand-in for the host's service locator: it hands out the services added to it.
    /// </summary>
    public class ServiceLocator : IServiceLocator
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Add<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            object service;
            return services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}

namespace Maps.Common.Services
{
    /// <summary>
    /// The services that the host registers for its plug-ins.
    /// </summary>
    public static class MapsServices
    {
        private static readonly ServiceLocator services = new ServiceLocator();

        public static void Register<T>(T service)
        {
            services.Add(service);
        }

        public static T GetService<T>()
        {
            return services.GetService<T>();
        }
    }
}

namespace Maps.Common.Extensions
{
    public static class QuantityExtensions
    {
        public static Base.Length ToBaseType(this Length length)
        {
            return Base.Length.FromMeters(length.Meters);
        }

        public static Base.Angle ToBaseType(this Angle angle)
        {
            return Base.Angle.FromDegrees(angle.Degrees);
        }

        public static Base.Position ToBaseType(this PointLength point)
        {
            return new Base.Position(point.X.ToBaseType(), point.Y.ToBaseType(), null, null, null, null);
        }

        public static Base.Length ToBaseType(this Quantities.Length length)
        {
            return Base.Length.FromMeters(length.Value);
        }

        public static Base.Angle ToBaseType(this Quantities.Angle angle)
        {
            return Base.Angle.FromDegrees(angle.Value * 180.0 / Math.PI);
        }

        public static Quantities.Length ToQuantity(this Base.Length length)
        {
            return new Quantities.Length(length.Meters);
        }

        public static Quantities.Angle ToQuantity(this Base.Angle angle)
        {
            return new Quantities.Angle(angle.Degrees * Math.PI / 180.0);
        }

        public static Quantities.Length ToQuantity(this Length length)
        {
            return length.ToBaseType().ToQuantity();
        }

        public static Quantities.Angle ToQuantity(this Angle angle)
        {
            return angle.ToBaseType().ToQuantity();
        }
    }
}
