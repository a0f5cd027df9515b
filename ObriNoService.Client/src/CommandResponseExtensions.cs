using System.Reflection;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Client
{
    internal static class CommandResponseExtensions
    {
        /// <summary>
        /// Copies the reply the service put in the command args' Result into target, one public
        /// settable property at a time. When the args carry no Result, target is left as it is.
        /// </summary>
        public static TResponse InjectFrom<TResponse>(this TResponse target, CommandArgsBase<TResponse> source)
            where TResponse : ICommandResponse
        {
            var result = source.Result;
            if (result == null)
            {
                return target;
            }

            foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(target, property.GetValue(result));
                }
            }

            return target;
        }
    }
}
