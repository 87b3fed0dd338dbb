// Stand-in for System.ServiceModel.Web.JavascriptCallbackBehaviorAttribute, which Mono's
// System.ServiceModel.Web lacks (this source type wins over the reference assembly's; CS0436).
// It does the JSONP work Mono leaves out: a JSON reply to a request that carries
// ?<UrlParameterName>=fn goes out as "fn(<json>);". Mono reads no behaviour from the service
// class, so the host is handed this attribute as a service behaviour.
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Web;

namespace System.ServiceModel.Web
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class JavascriptCallbackBehaviorAttribute : Attribute, IServiceBehavior, IDispatchMessageInspector
    {
        // Mono's web message encoder writes a reply's string property of this name in place of its body.
        private static readonly string ScriptPropertyName = (string)typeof(WebServiceHost).Assembly
            .GetType("System.ServiceModel.Channels.WebMessageEncoder")
            .GetField("ScriptPropertyName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public string UrlParameterName { get; set; }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return HttpUtility.ParseQueryString(request.Headers.To.Query)[UrlParameterName];
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            string callback = correlationState as string;
            if (string.IsNullOrEmpty(callback))
            {
                return;
            }

            var stream = new MemoryStream();
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false))
            {
                reply.WriteBodyContents(writer);
            }

            Message script = Message.CreateMessage(reply.Version, reply.Headers.Action);
            script.Properties.CopyProperties(reply.Properties);
            script.Properties[ScriptPropertyName] = callback + "(" + Encoding.UTF8.GetString(stream.ToArray()) + ");";
            reply = script;
        }
    }
}
