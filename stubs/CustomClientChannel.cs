// Stand-in for Microsoft.ServiceModel.Samples.CustomClientChannel<T>, a published WCF sample
// class that no registry serves: a ChannelFactory<T> whose client endpoint, binding and binding
// configuration come from the configuration file it is given, not from the program's own .config.
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace Microsoft.ServiceModel.Samples
{
    public class CustomClientChannel<T> : ChannelFactory<T>
    {
        public CustomClientChannel(string configurationPath)
            : base(ReadEndpoint(configurationPath))
        {
        }

        static ServiceEndpoint ReadEndpoint(string configurationPath)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = configurationPath;
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            ServiceModelSectionGroup group = ServiceModelSectionGroup.GetSectionGroup(config);

            foreach (ChannelEndpointElement endpoint in group.Client.Endpoints)
            {
                BindingCollectionElement bindings = group.Bindings[endpoint.Binding];
                Binding binding = (Binding)Activator.CreateInstance(bindings.BindingType);
                foreach (IBindingConfigurationElement element in bindings.ConfiguredBindings)
                {
                    if (element.Name == endpoint.BindingConfiguration)
                    {
                        element.ApplyConfiguration(binding);
                    }
                }
                return new ServiceEndpoint(ContractDescription.GetContract(typeof(T)), binding, new EndpointAddress(endpoint.Address));
            }
            throw new InvalidOperationException("No client endpoint in " + configurationPath);
        }
    }
}
