/*
 * Holds one class code, set once in the constructor and exposed as read-only.
 */
using ObriNo.Core.Comparers;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class OrderedClass
    {
        public OrderedClass( string code )
        {
            Code = code;
        }

        public string Code { get; }
    }
}
