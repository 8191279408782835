using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// Http handler class for generated http service
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    internal class UserDataHttpHandler : HttpHandler<IUserDataWebService>
    {
        /// <summary>
        /// Instanatiate an instance of the Http handler class for the generated service
        /// </summary>
        /// <param name="messageService"> The message service</param>
        /// <param name="workSubscriber"> The subscriber to the generated service's work queue</param>
        /// <param name="instanceSubscriber"> The subscriber to the generated service's instance queue</param>
        /// <param name="target"> The target instance</param>
        public UserDataHttpHandler(
            MessageService messageService,
            MessageSubscriber workSubscriber,
            MessageSubscriber instanceSubscriber,
            IUserDataWebService target) : base(messageService, workSubscriber, instanceSubscriber, target)
        {

        }
    }
}
