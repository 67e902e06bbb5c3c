/*
 * Holds the data for one task notification e-mail: recipients, copy list, subject and body, a flag
 * for sending to the assignee, and the guids of the related business unit, project, task state,
 * recurrence and escalation.
 */
using System;

namespace ValviFen
{
    class NotifyTask
    {
        public Guid BusinessUnitGuid { get; set; }
        public string EmailTo { get; set; }
        public string StateName { get; set; }
        public string ProjectName { get; set; }
        public Guid TaskStateGuid { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public Guid RecurrenceId { get; set; }
        public Guid EscalationId { get; set; }
        public bool SendToAssignee { get; set; }
        public string EmailCC { get; set; }
        public Guid ProjectGuid { get; set; }
    }
}
