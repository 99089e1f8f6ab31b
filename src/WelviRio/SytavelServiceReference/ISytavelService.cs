/*
 * Service contract for a WCF SOAP service. Each method is one operation whose request and reply
 * are identified by the Action and ReplyAction strings on its attribute, and ConfigurationName
 * ties the contract to an endpoint entry in configuration. Five of the six operations take codes
 * and return a description or class name as a string, each also sending a secretWord argument;
 * Ziju takes no arguments and returns a bool.
 */
namespace WelviRio.SytavelServiceReference {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="SytavelServiceReference.ISytavelService")]
    public interface ISytavelService {
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISytavelService/GetTravelClass", ReplyAction="http://tempuri.org/ISytavelService/GetTravelClassResponse")]
        string GetTravelClass(string rbdCode, string carrierCode, string secretWord);

        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISytavelService/GetSSRDescription", ReplyAction="http://tempuri.org/ISytavelService/GetSSRDescriptionResponse")]
        string GetSSRDescription(string ssrCode, string secretWord);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISytavelService/GetCO2ClassNameFromTravelClass", ReplyAction="http://tempuri.org/ISytavelService/GetCO2ClassNameFromTravelClassResponse")]
        string GetCO2ClassNameFromTravelClass(string travelClass, string secretWord);

        /// <summary>
        /// Offers a second route to a CO2 class name, directly from a booking code and carrier
        /// instead of from an already resolved travel class.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISytavelService/GetCO2ClassNameFromRBD", ReplyAction="http://tempuri.org/ISytavelService/GetCO2ClassNameFromRBDResponse")]
        string GetCO2ClassNameFromRBD(string rbdCode, string carrierCode, string secretWord);

        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISytavelService/GetCarSpecialEquipmentDescription", ReplyAction="http://tempuri.org/ISytavelService/GetCarSpecialEquipmentDescriptionResponse")]
        string GetCarSpecialEquipmentDescription(string carSECode, string secretWord);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISytavelService/Ziju", ReplyAction="http://tempuri.org/ISytavelService/ZijuResponse")]
        bool Ziju();
    }
}
