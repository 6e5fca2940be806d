/*
 * Parses the command line into an install folder, an uninstall flag, two parameter values and a
 * set of step keys, then calls InstallCmds.UninstallCommands or InstallCmds.InstallCommands.
 * Arguments starting with "-" select steps, and arguments starting with "/" carry a name and an
 * optional =value. Any unrecognised argument is logged and shown, and ends the program before any
 * step runs.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CompleteInstall
{
    /// <summary>
    /// Only the path kind changes behaviour, because it triggers the directory check after the
    /// switch.
    /// </summary>
    enum ParameterType
    {
        unknown,
        //-
        option,
        // /
        parameter,
        //Path: "C:\.."
        path
    }

    class Program
    {
        static void Main(string[] args)
        {
            String instPath = null;
            String param = null,
                val = null;

            bool uninstFlag = false;
            bool specifyCommand = false;

            Dictionary<string, string> commands = new Dictionary<string, string>();
            string[] cmdParameters;


            String pdfParam = null;
            String debugParam = null;

            //Check for file paths with spaces in them
            ParameterType elementType;
            // Any argument containing a double quote is split on it, and each piece other than ""
            // or a single space becomes its own argument; for example, a"b"c becomes a, b and c.
            List<String> arguments = new List<string>();
            foreach (var element in args)
            {
                if (element.Contains("\""))
                {
                    var componentList = element.Split('"');

                    foreach (var component in componentList)
                    {
                        if (!component.Equals("") && !component.Equals(" "))
                        {
                            arguments.Add(component);
                        }
                    }
                }
                else
                {
                    arguments.Add(element);
                }
            }

            foreach (string element in arguments)
            {
                var argument = element.Trim(' ');
                elementType = ParameterType.unknown;
                param = null;
                val = null;

                // Options are lowercased as a whole, so -E and -e match. Any "-" argument marks
                // that steps were chosen explicitly.
                if (argument.StartsWith("-"))
                {
                    elementType = ParameterType.option;
                    param = argument.ToLower();
                    specifyCommand = true;
                }

                if (elementType == ParameterType.unknown && argument.StartsWith("/"))
                {
                    elementType = ParameterType.parameter;
                    // The argument is split at the first '=' only, so the value keeps its case and
                    // any later '=' signs, while the name is lowercased. For example,
                    // /ParametersPDF=D:\Setup gives /parameterspdf and D:\Setup.
                    cmdParameters = argument.Split(new Char[] { '=' }, 2);
                    if (cmdParameters.GetLength(0) > 1)
                    {
                        param = cmdParameters[0].ToLower();
                        val = cmdParameters[1];
                    }
                    else
                    {
                        param = cmdParameters[0].ToLower();
                    }
                }

                // An argument with neither prefix leaves param null, which matches no case and
                // falls through to default.
                switch (param)
                {
                    //Path
                    case "/installpath":
                        instPath = val;
                        elementType = ParameterType.path;
                        break;

                    //Uninstall
                    case "/uninst":
                        uninstFlag = true;
                        break;


                    //Parameters
                    case "/parameterspdf":
                        pdfParam = val;
                        break;
                    case "/parametersdebug":
                        debugParam = val;
                        break;

                    //Options
                    case "-e":
                        commands["Eval"] = "";
                        break;
                    case "-p":
                        commands["PDF"] = "";
                        break;
                    // -f is shorthand for KBDBlock, PDF and HardKey; a key set twice just
                    // overwrites the same dictionary entry.
                    case "-f":
                        commands["KBDBlock"] = "";
                        commands["PDF"] = "";
                        commands["HardKey"] = "";
                        break;
                    case "-k":
                        commands["KBDBlock"] = "";
                        break;
                    case "-h":
                        commands["HardKey"] = "";
                        break;
                    case "-d":
                        commands["Debug"] = "";
                        break;


                    // Returns from Main, so a single bad argument stops every step, even when
                    // valid arguments came before it.
                    default:
                        Exception e = new Exception(param + " is not a valid option");
                        SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                        ee.WriteLog();
                        System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: " + param + " is not a valid option");
                        return;
                }

                //check path
                if (elementType == ParameterType.path)
                {
                    // A /installpath without =value becomes an empty string here and fails the
                    // directory check. The value is trimmed of spaces, and if it ends in a quote
                    // every quote in it is removed.
                    if (val == null)
                    {
                        val = "";
                    }

                    val = val.TrimStart(' ');
                    val = val.TrimEnd(' ');

                    if (val.EndsWith("\""))
                    {
                        val = val.Replace("\"", "");
                    }

                    if (!Directory.Exists(val))
                    {
                        Exception f = new Exception("The directory " + val + " is invalid");
                        SetupTools.ExceptionControl fe = new SetupTools.ExceptionControl(f, "CompleteInstall");
                        fe.WriteLog();
                        System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: The directory " + val + " is invalid");
                        return;
                    }

                    instPath = val;
                }

                
            }

            //update path
            if (instPath == null)
            {
                // Fallback install folder is the parent of the current directory; for example,
                // C:\App when run from C:\App\Setup.
                string currentDirectory = Directory.GetCurrentDirectory();
                instPath = Directory.GetParent(currentDirectory).FullName;
            }

            //update commands
            if (commands.ContainsKey("PDF"))
            {
                // The values are filled in after parsing, so /parametersPDF and /parametersDebug
                // may come before or after -p and -d. If they are never given, the value is null.
                commands["PDF"] = pdfParam;
            }

            if (commands.ContainsKey("Debug"))
            {
                commands["Debug"] = debugParam;
            }

            if (uninstFlag)
            {
                // With /uninst and no "-" option, the KBDBlock, PDF and Debug removals are all
                // selected. The return that follows keeps the install steps from also running.
                if (!specifyCommand)
                {
                    commands["KBDBlock"] = "";
                    commands["PDF"] = "";
                    commands["Debug"] = "";
                }

                InstallCmds.UninstallCommands(instPath, commands);
                return;
            }

            



            InstallCmds.InstallCommands(instPath, commands);

        }
    }
}
