// Stand-in for the "users" resource of the Google.Apis.Gmail.v1 client library: only Messages.Send.
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
    /// <summary>
    /// The "users" resource.
    /// </summary>
    public class UsersResource
    {
        /// <summary>
        /// Creates the resource for the given service.
        /// </summary>
        public UsersResource(IClientService service)
        {
            Messages = new MessagesResource(service);
        }

        /// <summary>
        /// The "messages" collection.
        /// </summary>
        public virtual MessagesResource Messages { get; }

        /// <summary>
        /// The "messages" collection of methods.
        /// </summary>
        public class MessagesResource
        {
            private readonly IClientService _service;

            /// <summary>
            /// Creates the resource for the given service.
            /// </summary>
            public MessagesResource(IClientService service)
            {
                _service = service;
            }

            /// <summary>
            /// Sends the message to the recipients in its To, Cc and Bcc headers.
            /// </summary>
            /// <param name="body">The message, with Raw set.</param>
            /// <param name="userId">The sender's email address, or "me" for the signed-in user.</param>
            public virtual SendRequest Send(Message body, string userId)
            {
                return new SendRequest(_service, body, userId);
            }

            /// <summary>
            /// The request behind <see cref="Send"/>.
            /// </summary>
            public class SendRequest : GmailBaseServiceRequest<Message>
            {
                /// <summary>
                /// Creates the request.
                /// </summary>
                public SendRequest(IClientService service, Message body, string userId)
                    : base(service)
                {
                    UserId = userId;
                    Body = body;
                    InitParameters();
                }

                /// <summary>
                /// The sender's email address, or "me".
                /// </summary>
                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                private Message Body { get; set; }

                /// <summary>
                /// Returns the message as the request body.
                /// </summary>
                protected override object GetBody() => Body;

                /// <summary>
                /// The method name.
                /// </summary>
                public override string MethodName => "send";

                /// <summary>
                /// The HTTP method.
                /// </summary>
                public override string HttpMethod => "POST";

                /// <summary>
                /// The REST path.
                /// </summary>
                public override string RestPath => "gmail/v1/users/{userId}/messages/send";

                /// <summary>
                /// Registers the userId path parameter.
                /// </summary>
                protected override void InitParameters()
                {
                    base.InitParameters();
                    RequestParameters.Add("userId", new Google.Apis.Discovery.Parameter
                    {
                        Name = "userId",
                        IsRequired = true,
                        ParameterType = "path",
                        DefaultValue = null,
                    });
                }
            }
        }
    }
}
