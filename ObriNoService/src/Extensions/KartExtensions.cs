/*
 * Maps kart-maintenance entities to their contract DTOs: a full kart, a kart summary, a service
 * item and a kart component. The summary carries only identity, number colours and transponder,
 * for lists where the full record is not needed. Each method copies fields one to one, apart from
 * the kart's class, which is flattened to an id and name, and the service interval type, which is
 * cast.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Maintenance;

using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Extensions
{
    public static class KartExtensions
    {
        /// <summary>
        /// The kart's Class is dereferenced for both id and name, so it must be loaded and non-null
        /// or this throws.
        /// </summary>
        public static KartInfo ToKartInfo(this Kart kart)
        {
            return new KartInfo
            {
                KartId = kart.Id,
                Archived = kart.Archived,
                IsAvailable = kart.IsAvailable,
                Number = kart.Number,
                Name = kart.Name,
                RaceClassId = kart.Class.Id,
                RaceClassName = kart.Class.Name,
                TransponderNumber = kart.TransponderNumber,
                ChassisNumber = kart.ChassisNumber,
                EngineNumber = kart.EngineNumber,
                Notes = kart.Notes,
                NumberBgColour = kart.NumberBgColour,
                NumberFgColour = kart.NumberFgColour
            };
        }

        public static KartSummaryInfo ToKartSummaryInfo(this Kart kart)
        {
            return new KartSummaryInfo
            {
                KartId = kart.Id,
                Number = kart.Number,
                Name = kart.Name,
                NumberBgColour = kart.NumberBgColour,
                NumberFgColour = kart.NumberFgColour,
                TransponderNumber = kart.TransponderNumber
            };
        }

        /// <summary>
        /// The interval type is converted by a cast, which goes by underlying numeric value rather
        /// than by name, so both types must keep the same numbering.
        /// </summary>
        public static ServiceItemInfo ToServiceItemInfo(this ServiceItem serviceItem)
        {
            return new ServiceItemInfo
            {
                ServiceItemId = serviceItem.Id,
                Code = serviceItem.Code,
                Description = serviceItem.Description,
                IntervalType = (ServiceIntervalTypeInfo)serviceItem.ServiceIntervalType,
                Interval = serviceItem.ServiceInterval
            };
        }

        public static KartComponentInfo ToKartComponentInfo(this KartComponent kartComponent)
        {
            return new KartComponentInfo
            {
                KartComponentId = kartComponent.Id,
                Code = kartComponent.Code,
                Description = kartComponent.Description
            };
        }
    }
}
