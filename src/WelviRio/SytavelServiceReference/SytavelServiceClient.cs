namespace WelviRio.SytavelServiceReference
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SytavelServiceClient : System.ServiceModel.ClientBase<ISytavelService>, ISytavelService
    {

        public SytavelServiceClient()
        {
        }

        public SytavelServiceClient(string endpointConfigurationName) :
                base(endpointConfigurationName)
        {
        }

        public SytavelServiceClient(string endpointConfigurationName, string remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SytavelServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SytavelServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public string GetTravelClass(string rbdCode, string carrierCode, string secretWord)
        {
            return base.Channel.GetTravelClass(rbdCode, carrierCode, secretWord);
        }

        public string GetSSRDescription(string ssrCode, string secretWord)
        {
            return base.Channel.GetSSRDescription(ssrCode, secretWord);
        }

        public string GetCO2ClassNameFromTravelClass(string travelClass, string secretWord)
        {
            return base.Channel.GetCO2ClassNameFromTravelClass(travelClass, secretWord);
        }

        public string GetCO2ClassNameFromRBD(string rbdCode, string carrierCode, string secretWord)
        {
            return base.Channel.GetCO2ClassNameFromRBD(rbdCode, carrierCode, secretWord);
        }

        public string GetCarSpecialEquipmentDescription(string carSECode, string secretWord)
        {
            return base.Channel.GetCarSpecialEquipmentDescription(carSECode, secretWord);
        }

        public bool Ziju()
        {
            return base.Channel.Ziju();
        }
    }
}
