/*
 * The outcome of a session grid update: a success flag, an error text and the resulting session
 * competitors.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.SessionGrids
{
    public interface IUpdateSessionGridResult
    {
        bool Success { get; }

        string Error { get; }

        SessionCompetitorInfo[] SessionCompetitors { get; }
    }
}
