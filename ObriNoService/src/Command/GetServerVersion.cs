/*
 * Answers the server-version command with the version of the assembly that holds this
 * implementation; it needs no database access or arguments.
 */
using System;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetServerVersion : CommandBase<GetServerVersionArgs, GetServerVersionArgs.Response, GetServerVersionImpl>
    {
        public override string Name => GetServerVersionArgs.Command;
    }

    public class GetServerVersionImpl : CommandImplBase<GetServerVersionArgs, GetServerVersionArgs.Response>
    {
        public override GetServerVersionArgs.Response Execute(GetServerVersionArgs args)
        {
            return Success(new GetServerVersionArgs.Response
            {
                Version = GetType().Assembly.GetName().Version.ToString()
            });
        }
    }
}
