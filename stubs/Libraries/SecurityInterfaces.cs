// Stand-in for the SecurityInterfaces library of the security suite (audit trail, access rights and
// policies, behind a sign-in service that is not rebuilt here). SecurityService is a plain
// in-memory service: it keeps the audit entries in order and answers rights and policies from
// what its owner set; anything not set is refused.
using System;
using System.Collections.Generic;

namespace SecurityInterfaces
{
    public enum AuditEventId
    {
        ElectronicSignatureCancel,
        ExperimentSign,
        Action_Performed,
        Record_Signed,
        Signed_Failed,
        Object_Deleted,
        MeasurementStart,
        BlankMeasurementDone,
        MeasurementDone
    }

    public enum AuditEventCategory
    {
        ElectronicSignature,
        E_SignatureInternal,
        Measurement,
        InstrumentOperations
    }

    public enum AuditEventSeverity
    {
        Low,
        Information,
        High
    }

    public interface ISecurityService
    {
        void AddAuditEvent(AuditEventId eventId, AuditEventCategory category, AuditEventSeverity severity, List<string> additionalInfo, string description, Guid eventGuid, string objectType);

        bool IsAccessAllowed(string right);

        bool GetBooleanPolicyValue(string policy);
    }

    /// <summary>
    /// One entry of the audit trail.
    /// </summary>
    public class AuditEntry
    {
        public AuditEventId EventId { get; set; }

        public AuditEventCategory Category { get; set; }

        public AuditEventSeverity Severity { get; set; }

        public List<string> AdditionalInfo { get; set; }

        public string Description { get; set; }

        public string ObjectType { get; set; }
    }

    public class SecurityService : ISecurityService
    {
        private readonly List<AuditEntry> _entries = new List<AuditEntry>();
        private readonly HashSet<string> _allowedRights = new HashSet<string>();
        private readonly HashSet<string> _truePolicies = new HashSet<string>();

        /// <summary>
        /// The audit trail so far, in the order the entries were added.
        /// </summary>
        public List<AuditEntry> AuditEntries
        {
            get
            {
                lock (_entries)
                {
                    return new List<AuditEntry>(_entries);
                }
            }
        }

        public void AddAuditEvent(AuditEventId eventId, AuditEventCategory category, AuditEventSeverity severity, List<string> additionalInfo, string description, Guid eventGuid, string objectType)
        {
            lock (_entries)
            {
                _entries.Add(new AuditEntry { EventId = eventId, Category = category, Severity = severity, AdditionalInfo = additionalInfo, Description = description, ObjectType = objectType });
            }
        }

        public void SetAccess(string right, bool allowed) => Set(_allowedRights, right, allowed);

        public void SetPolicy(string policy, bool value) => Set(_truePolicies, policy, value);

        public bool IsAccessAllowed(string right) => Contains(_allowedRights, right);

        public bool GetBooleanPolicyValue(string policy) => Contains(_truePolicies, policy);

        private static void Set(HashSet<string> set, string name, bool value)
        {
            lock (set)
            {
                if (value)
                {
                    set.Add(name);
                }
                else
                {
                    set.Remove(name);
                }
            }
        }

        private static bool Contains(HashSet<string> set, string name)
        {
            lock (set)
            {
                return set.Contains(name);
            }
        }
    }
}
