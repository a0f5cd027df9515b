/*
 * Duplicates a stored event template as a new record and announces it. CopyEventTemplate pairs the
 * command name with CopyEventTemplateImpl. Its Execute reads the source template, edits its JSON
 * parameters, saves the copy and commits inside one session transaction. It then sends an
 * EventTemplateAdded notification and returns the new id. The implementation disposes its injected
 * session when it is disposed.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using System;
using System.IO;

namespace ObriNoService.Command.Templates
{
    public class CopyEventTemplate : CommandBase<CopyEventTemplateArgs, CopyEventTemplateArgs.Response, CopyEventTemplateImpl>
    {
        public override string Name => CopyEventTemplateArgs.Command;
    }

    public class CopyEventTemplateImpl : CommandImplBase<CopyEventTemplateArgs, CopyEventTemplateArgs.Response>
    {
        /// <summary>
        /// Injected session that carries every read and write in Execute; Dispose closes it.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public CopyEventTemplateImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override CopyEventTemplateArgs.Response Execute(CopyEventTemplateArgs args)
        {
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var template = _nhSession.Get<EventTemplate>(args.CopyFromTemplateId);
                // A missing source stops the command with a plain Exception before anything is
                // saved, and the transaction is left uncommitted.
                if (template == null)
                {
                    throw new Exception($"Event Template {args.CopyFromTemplateId} not found");
                }

                // Parses the stored parameter string as a JSON object and appends " copy" to
                // eventName. When eventName is absent, the null-conditional yields null and the
                // new value is just " copy".
                var tParams = JObject.Load(new JsonTextReader(new StringReader(template.TemplateParameters)));
                tParams["eventName"] = tParams["eventName"]?.ToString() + " copy";
                // Formatting.None writes the edited JSON back without indentation.
                var templateParams = tParams.ToString(Formatting.None);

                // Name also gets the suffix, so "Sprint" becomes "Sprint copy"; type, sequence and
                // group are copied unchanged.
                var newTemplate = new EventTemplate()
                {
                    EventType = template.EventType,
                    Name = template.Name + " copy",
                    Sequence = template.Sequence,
                    GroupName = template.GroupName,
                    TemplateParameters = templateParams
                };

                _nhSession.Save(newTemplate);

                transaction.Commit();

                // The notification is sent only after Commit returns, so a failed save throws
                // before any listener hears of the copy.
                _messenger.Send(new EventTemplateAdded
                {
                    EventTemplateId = newTemplate.Id,
                    TemplateName = newTemplate.Name,
                    EventType = newTemplate.EventType,
                    GroupName = newTemplate.GroupName,
                    Sequence = newTemplate.Sequence
                });

                return Success(new CopyEventTemplateArgs.Response { NewEventTemplateId = newTemplate.Id });
            }

        }

        public override void Dispose()
        {
            // The session is disposed before the base class cleanup runs.
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
