-- Tables of ValviFen's stand-ins (stubs/), in PostgreSQL; times are UTC and NULL means none.
-- stubs/setup.sh loads this file; loading it again changes nothing.
CREATE TABLE IF NOT EXISTS job_definition (
    job_definition_id uuid PRIMARY KEY,
    owner_guid uuid NOT NULL DEFAULT gen_random_uuid(),
    is_enabled boolean NOT NULL DEFAULT true,
    watch_folder text,
    next_run_utc timestamp,
    last_run_utc timestamp,
    date_created_utc timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    delete_after_days integer NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS recurrence_pattern (
    owner_id uuid NOT NULL,
    start_utc timestamp NOT NULL,
    interval_minutes integer NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS job (
    job_id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    job_definition_guid uuid,
    owner_guid uuid,
    status integer NOT NULL DEFAULT 0,
    queued_utc timestamp NOT NULL DEFAULT (clock_timestamp() AT TIME ZONE 'utc')
);
CREATE TABLE IF NOT EXISTS business_unit (
    business_unit_guid uuid PRIMARY KEY,
    name text NOT NULL,
    disabled boolean NOT NULL DEFAULT false,
    tenant_key text
);
CREATE TABLE IF NOT EXISTS global_option (
    business_unit_guid uuid NOT NULL,
    name text NOT NULL,
    value text,
    PRIMARY KEY (business_unit_guid, name)
);
CREATE TABLE IF NOT EXISTS transaction_log (business_unit_guid uuid PRIMARY KEY, log bytea NOT NULL);
CREATE TABLE IF NOT EXISTS submission_log (business_unit_guid uuid NOT NULL, "Log_Guid" uuid, "DateTime_Finish" timestamp, "CompletionState" integer, "Template_Guid" uuid);
CREATE TABLE IF NOT EXISTS action_log (business_unit_guid uuid NOT NULL, "ActionGuid" uuid, "Log_Guid" uuid, "DateTimeUTC" timestamp, "Template_Guid" uuid);
CREATE TABLE IF NOT EXISTS document_log (business_unit_guid uuid NOT NULL, "DocumentId" uuid, "Extension" text, "DateCreated" timestamp, "Template_Guid" uuid);
CREATE TABLE IF NOT EXISTS escalation_log (business_unit_guid uuid NOT NULL, "EscalationTypeId" uuid, "CurrentStateGuid" uuid, "DateTimeUTC" timestamp, "ProjectGuid" uuid);
CREATE TABLE IF NOT EXISTS email_log (business_unit_guid uuid NOT NULL, "EmailType" text, "Id" uuid, "DateTimeUTC" timestamp, "NumAddressees" integer, "ProjectGuid" uuid);
CREATE TABLE IF NOT EXISTS routing_type (routing_type_id uuid PRIMARY KEY, description text NOT NULL);
CREATE TABLE IF NOT EXISTS directory_sync (business_unit_guid uuid NOT NULL, synced_utc timestamp NOT NULL);
CREATE TABLE IF NOT EXISTS task_state (task_state_guid uuid PRIMARY KEY, assignee_email text);
CREATE TABLE IF NOT EXISTS workflow_reminder (
    "EscalationId" uuid PRIMARY KEY,
    "BusinessUnitGuid" uuid,
    "ProjectGuid" uuid,
    "ProjectName" text,
    "TaskStateGuid" uuid,
    "StateName" text,
    "EmailTo" text,
    "EmailCC" text,
    "SendToAssignee" boolean NOT NULL DEFAULT false,
    "EmailSubject" text,
    "EmailBody" text,
    "RecurrenceId" uuid,
    next_reminder_utc timestamp
);
