/*
 * Declares event template calls. They list templates, get one by id, save one with its name, event
 * type, sequence and group, copy from an existing id and delete one.
 */
namespace ObriNoService.Client
{
    using System.Threading.Tasks;

    using ObriNo.Core.Enums;
    using ObriNoService.Contracts.Command.Templates;
    using ObriNoService.Contracts.Dto.Template;
    using ObriNoService.Utils;

    public interface ITemplates
    {
        /// <summary>
        /// The forceRefresh default of false is fixed into callers at compile time.
        /// </summary>
        [WebSocketClientMethod]
        Task<GetEventTemplatesArgs.Response> GetEventTemplates(bool forceRefresh = false);

        [WebSocketClientMethod]
        Task<GetEventTemplateArgs.Response> GetEventTemplate(int templateId);

        /// <summary>
        /// The whole template body is sent as EventTemplateArgs together with its id.
        /// </summary>
        [WebSocketClientMethod]
        Task<SaveEventTemplateArgs.Response> SaveEventTemplate(int templateId, string templateName, EventType eventType, int sequence, string groupName, EventTemplateArgs template);

        [WebSocketClientMethod]
        Task<CopyEventTemplateArgs.Response> CopyEventTemplate(int copyFromTemplateId);

        [WebSocketClientMethod]
        Task<DeleteEventTemplateArgs.Response> DeleteEventTemplate(int templateId);
    }
}
