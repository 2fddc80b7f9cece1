// Stand-in for the signature engine service, which keeps the electronic signatures of
// experiments. A signature keeps who signed, why and when, and what the experiment's stored
// measurements were then; it is valid while they are still so.
using System;
using System.Collections.Generic;
using System.Linq;
using Pegasus.Client.Core.Messaging;
using Prism.Events;

namespace Stubs.Engines
{
    public class SignatureEngine : EngineBase, ISignatureEngineClient
    {
        private readonly List<(Guid ExperimentId, Signature Signature, string Fingerprint)> _signatures = new List<(Guid, Signature, string)>();

        public SignatureEngine(IEventAggregator eventAggregator, MeasurementStore store)
            : base(eventAggregator, store)
        {
        }

        /// <summary>
        /// Signs a stored experiment for a named user.
        /// </summary>
        public void SignExperiment(Guid experimentId, string user, string reason)
        {
            var signed = Store.FindExperiment(experimentId) != null && !string.IsNullOrEmpty(user);
            if (signed)
            {
                lock (_signatures)
                {
                    _signatures.Add((experimentId, new Signature { User = user, Reason = reason, SignAt = DateTime.Now }, Store.Fingerprint(experimentId)));
                }
            }

            Answer<IExperimentSignedEvent>(new SignEvent { IsSucceeded = signed, Reason = reason });
        }

        public void VerifyExperiment(Guid experimentId)
        {
            if (Store.FindExperiment(experimentId) == null)
            {
                Answer<IExperimentVerifiedEvent>(new VerifiedEvent { IsSucceeded = false });
                return;
            }

            var fingerprint = Store.Fingerprint(experimentId);
            List<Signature> signatures;
            lock (_signatures)
            {
                signatures = _signatures.Where(s => s.ExperimentId == experimentId)
                    .Select(s => new Signature { User = s.Signature.User, Reason = s.Signature.Reason, SignAt = s.Signature.SignAt, IsValid = s.Fingerprint == fingerprint })
                    .ToList();
            }

            var electronicSignature = new ElectronicSignature { Signatures = signatures, LastSignature = signatures.LastOrDefault() };
            Answer<IExperimentVerifiedEvent>(new VerifiedEvent { IsSucceeded = true, ElectronicSignature = electronicSignature });
        }
    }
}
