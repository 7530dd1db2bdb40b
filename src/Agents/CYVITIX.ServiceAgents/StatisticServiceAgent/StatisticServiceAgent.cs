/*
 * Sends connection statistics to a local service over a WCF named-pipe channel that is created
 * lazily and rebuilt after a fault. Every call goes through the Channel property, which builds a
 * channel when none exists or the current one is faulted, checking twice around a lock. A one-shot
 * timer sends a keep-alive every five minutes and rearms itself in its handler, so Close ends the
 * cycle by clearing the timer field. Report and keep-alive failures are swallowed, so callers
 * never see communication errors.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using CYVITIX.CommonInterfaces;
using CYVITIX.CommonInterfaces.Tunnel;
using CYVITIX.CommonServices;

namespace CYVITIX.ServiceAgents
{
    internal class StatisticServiceAgent
    {
        private IStatisticServiceChannel m_Channel;
        private readonly object m_LockObjectChannel = new object();
        private System.Timers.Timer m_KeepAlivetimer;

        public StatisticServiceAgent()
        {
            Open();
        }

        public void Open()
        {
            // AutoReset is false and the handler restarts the timer, so calls never overlap: the
            // next 300000 ms wait begins only after a keep-alive returns or fails.
            m_KeepAlivetimer = new System.Timers.Timer { Interval = 5 * 60 * 1000, AutoReset = false };
            m_KeepAlivetimer.Elapsed += OnKeepAlivetimerElapsed;
            m_KeepAlivetimer.Start();
        }

        public void Close()
        {
            try
            {
                if (m_KeepAlivetimer != null)
                {
                    m_KeepAlivetimer.Close();
                    m_KeepAlivetimer.Elapsed -= OnKeepAlivetimerElapsed;
                    // The elapsed handler checks this field before rearming, so a callback that
                    // reaches its finally after this line does not restart the timer.
                    m_KeepAlivetimer = null;
                }
            }
            catch (Exception)
            {
            }
        }

        public void ReportNewOutgoingConnection(IConnectionStateInfo connectionInfo)
        {
            try
            {
                // Exceptions are discarded, so a report is lost rather than retried when the
                // service cannot be reached.
                Channel.ReportNewOutgoingConnection(connectionInfo);
            }
            catch (Exception)
            {
            }
        }

        public void ReportChangedOutgoingConnection(IConnectionStateInfo connectionInfo)
        {
            try
            {
                Channel.ReportChangedOutgoingConnection(connectionInfo);
            }
            catch (Exception)
            {
            }
        }

        private IStatisticServiceChannel Channel
        {
            get
            {
                if (m_Channel == null || m_Channel.State == CommunicationState.Faulted)
                {
                    lock (m_LockObjectChannel)
                    {
                        // The second check inside the lock stops two threads that both saw a null
                        // or faulted channel from each creating one.
                        if (m_Channel == null || m_Channel.State == CommunicationState.Faulted)
                        {
                            DestroyOldChannel();
                            m_Channel = CreateServiceChannel();
                        }
                    }
                }
                return m_Channel;
            }
        }

        private IStatisticServiceChannel CreateServiceChannel()
        {
            NetNamedPipeBinding netNamedPipeBinding = new NetNamedPipeBinding();
            EndpointAddress endpointAddress = new EndpointAddress("net.pipe://localhost/S7TunnelStatistic");
            ChannelFactory<IStatisticServiceChannel> channelFactory = new ChannelFactory<IStatisticServiceChannel>(netNamedPipeBinding, endpointAddress);
            // Each operation gets the resolver, with a serializer behavior added first when the
            // operation has none, so the serializer can handle types the contract does not
            // declare.
            foreach (OperationDescription operation in channelFactory.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (dataContractBehavior == null)
                {
                    dataContractBehavior = new DataContractSerializerOperationBehavior(operation);
                    operation.Behaviors.Add(dataContractBehavior);
                }
                dataContractBehavior.DataContractResolver = new TunnelServicesTypeResolver();
            }

            IStatisticServiceChannel statisticChannel = channelFactory.CreateChannel();

            // The Faulted handler discards the channel so the next Channel access builds a fresh
            // one.
            statisticChannel.Faulted += OnChannelFaulted;
            return statisticChannel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            DestroyOldChannel();
        }

        private void DestroyOldChannel()
        {
            try
            {
                if (m_Channel != null)
                {
                    m_Channel.Faulted -= OnChannelFaulted;
                    // Abort is used rather than Close, because closing a faulted channel throws.
                    // Non-fatal errors are ignored, and the field is cleared either way.
                    m_Channel.Abort();
                }
            }
            catch (Exception exception)
            {
                if (exception.IsFatal())
                {
                    throw;
                }
            }

            m_Channel = null;
        }

        private void OnKeepAlivetimerElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                // Going through Channel also replaces a faulted channel, so the keep-alive also
                // reconnects.
                Channel.KeepAlive();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (m_KeepAlivetimer != null)
                {
                    m_KeepAlivetimer.Start();
                }
            }
        }
    }
}
