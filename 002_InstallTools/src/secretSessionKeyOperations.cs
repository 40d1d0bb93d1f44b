/*
 * Verb that handles only the operation "generate": it creates a new secret with
 * SecretSessionKeyGenerator and stores it as a string value named SubKeyName under
 * HKEY_LOCAL_MACHINE\RegistryKey. Any other operation value does nothing. Unlike most verbs,
 * success does not call Environment.Exit, so the process ends normally with code 0. Failures are
 * logged and exit with EXIT_FALSE.
 */
using System;
using System.Security.Cryptography;
using CommandLine;
using Microsoft.Win32;
using InstallTools.ActionDescriptions;
using log4net;
using InstallTools;

[Verb("secretSessionKey", false, HelpText = "Operations related to secret session key")]
public class SecretSessionKeyOperations
{
    [Option('o', "operation", Required = true, HelpText = "supported operations:\n" +
                                                          "generate - generates new secret session key and places it under given registry key\n"
    )]
    public string OperationType { get; set; }

    [Option('r', "registyrKey", Required = true, HelpText = "registry key value")]
    public string RegistryKey { get; set; }

    [Option('n', "registrySubKeyName", Required = true, HelpText = "registry sub key name")]
    public string SubKeyName { get; set; }

    private readonly ILog log = LogManager.GetLogger(typeof(SecretSessionKeyOperations));

    internal void run()
    {
        try
        {
            if (OperationType.ToLower() == "generate")
            {
                generateAndSetSessionKeyInRegistry();
            }
        }
        catch (Exception e)
        {
            this.log.Error("Operation failed.", e);
            Environment.Exit(ExitCodes.EXIT_FALSE);
        }
    }
   
   private void generateAndSetSessionKeyInRegistry()
    {
        log.InfoFormat("Generating secret session key and placing it under: {0} ", RegistryKey);

        // A fresh 56-character Base64 secret; each run replaces the value stored before.
        string secretSessionKey = SecretSessionKeyGenerator.generateKey();

       log.InfoFormat("Opening registry key");
                       
       log.Info("Saving key in a registry");

       // Registry.LocalMachine.Name is "HKEY_LOCAL_MACHINE", so a RegistryKey of "SOFTWARE\X"
       // gives "HKEY_LOCAL_MACHINE\SOFTWARE\X". SetValue creates the key if it is missing. Writing
       // there without sufficient rights throws, which run turns into EXIT_FALSE.
       Registry.SetValue(Registry.LocalMachine.Name + "\\" + RegistryKey, SubKeyName, secretSessionKey,
           RegistryValueKind.String);

    }
}
