/*
 * Reads a Unity project's InputManager.asset YAML and answers which virtual axis a key is bound
 * to. The constructor picks a source (a path derived from a script under Assets, a file path, or
 * raw text), then Read deserializes it with YamlDotNet into mapper classes wrapped by InputManager
 * and InputAxis. Keycode lookups first convert the keycode name to the lowercase button spelling,
 * then search the axes' button fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using YamlDotNet;

using YamlDotNet.Serialization;

using System.IO;
using System.Globalization;
using TalreTec.CodeEnchanter.Core;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace TalreTec.AutoInputManager
{
    public class UnityInputManager : IManager, IUnityInputManager
    {

        TextReader reader;
        InputManager inputManager;


        /// <summary>
        /// Fixed culture so lowercasing does not follow the machine's locale; under Turkish rules,
        /// for example, 'I' would not lower to 'i'.
        /// </summary>
        static CultureInfo usEnglishCulture = new CultureInfo("en-US", false);

        /// <summary>
        /// Splits case and digit boundaries, lowercases, then rewrites prefixes. Traces:
        /// LeftControl gives left control, then left ctrl; Alpha1 gives alpha 1, then 1; Keypad5
        /// gives [5]; F12 splits to f 12 and rejoins as f12; UpArrow gives up.
        /// </summary>
        public static String KeycodeToConventional(String keycode)
        {
            // Must run before lowercasing, which erases the case boundary.
            keycode = Regex.Replace(keycode, "([a-z])([A-Z])", "$1 $2");
            keycode = keycode.ToLower(usEnglishCulture);

            keycode = Regex.Replace(keycode, "([a-z])([0-9])", "$1 $2");
            keycode = Regex.Replace(keycode, "([0-9])([a-z])", "$1 $2");

            keycode = keycode.Replace("alpha ", "");


            keycode = keycode.Replace(" arrow", "");

            if (keycode.StartsWith("f "))
            {
                keycode = keycode.Replace("f ", "f");
            }

            if (keycode.StartsWith("keypad "))
            {
                keycode = keycode.Replace("keypad ", "");
                keycode = "[" + keycode + "]";
            }

            keycode = keycode.Replace("control", "ctrl");
            keycode = keycode.Replace("command", "cmd");

            return keycode;
        }
        /// <summary>
        /// Later sources overwrite earlier ones: a path from enchaterPath replaces yamlPath, and
        /// text replaces either reader. Read runs at once, so the instance is loaded when
        /// construction ends.
        /// </summary>
        public UnityInputManager(string enchaterPath=null, string yamlPath=null, string text=null)
        {
            if(enchaterPath!=null)
            {
                // Keeps everything before the last Assets segment, with either separator, as the
                // project root; e.g. C:\Game\Assets\Scripts\A.cs gives
                // C:\Game/ProjectSettings/InputManager.asset.
                int lastAssetPosition = Math.Max(enchaterPath.LastIndexOf(@"\Assets\"), enchaterPath.LastIndexOf(@"/Assets/"));
                yamlPath = enchaterPath.Substring(0, lastAssetPosition) + @"/ProjectSettings/InputManager.asset";
            }

            if(yamlPath!=null)
                this.reader= new StreamReader(yamlPath);
            if (text != null)
                this.reader=new StringReader(text);

            this.Read();
        }


        void Read()
        {
 
            // Maps Unity's tag for the class-13 object to Class13Mapper so the tagged document
            // deserializes into it.
            var deserializer = new DeserializerBuilder().WithTagMapping("tag:unity3d.com,2011:13", typeof(Class13Mapper)).Build();

            Class13Mapper result;
            try
            {
                result = deserializer.Deserialize<Class13Mapper>(reader);
            }
            finally
            {
                // Runs even when deserialization throws, releasing the file; the closed reader
                // cannot be read again.
                reader.Close();
            }

            InputManagerMapper im = result.InputManager;
            this.inputManager = new InputManager(im);
        }


        void Write()
        {
            var writer = new StringWriter();
        }

        string IUnityInputManager.GetVirtualButtonWithName(string name)
        {
            // Checks each field across all axes before the next field, case-insensitively:
            // positive, negative, alternate positive, alternate negative. If axis A has negative
            // left and axis B positive left, B is returned.
            var find = inputManager.Axes.FirstOrDefault(a => {
                return string.Compare(a.positiveButton, name, true) == 0;
            }) ?? inputManager.Axes.FirstOrDefault(a => {
                return string.Compare(a.negativeButton, name, true) == 0;
            }) ?? inputManager.Axes.FirstOrDefault(a => {
                return string.Compare(a.altPositiveButton, name, true) == 0;
            }) ?? inputManager.Axes.FirstOrDefault(a => {
                return string.Compare(a.altNegativeButton, name, true) == 0;
            })
            ;

            if (find == null)
                return null;

            return find.Name;
        }

        string IUnityInputManager.GetVirtualButtonWithKeycode(string keycode)
        {
            // Button fields hold the converted spelling, not the keycode name.
            String keyConventional = KeycodeToConventional(keycode);
            return ((IUnityInputManager)this).GetVirtualButtonWithName(keyConventional);
        }
    }

    /// <summary>
    /// Property names match the YAML keys so the deserializer binds them; float fields stay strings
    /// until InputAxis parses them.
    /// </summary>
    public class InputAxisMapper
    {
        public int serializedVersion { get; set; }


        public string m_Name { get; set; }

        public string descriptiveName { get; set; }
        public string descriptiveNegativeName { get; set; }
        public string negativeButton { get; set; }
        public string positiveButton { get; set; }
        public string altNegativeButton { get; set; }
        public string altPositiveButton { get; set; }
        public string gravity { get; set; }

        public string dead { get; set; }

        public string sensitivity { get; set; }




        public int snap { get; set; }

        public int invert { get; set; }


        public int type { get; set; }

        public int axis { get; set; }

        public int joyNum { get; set; }
    }
    /// <summary>
    /// Read view over one InputAxisMapper; only SerializedVersion writes back.
    /// </summary>
    public class InputAxis
    {

        InputAxisMapper map;
        public InputAxis(InputAxisMapper map)
        {
            this.map = map;
        }

        public int SerializedVersion { get => map.serializedVersion; set => map.serializedVersion = value; }

        public string Name { get => map.m_Name; }
        public string descriptiveName { get => map.descriptiveName; }

        public string descriptiveNegativeName { get => map.descriptiveNegativeName; }

        public string negativeButton { get => map.negativeButton; }
        public string positiveButton { get => map.positiveButton; }

        public string altNegativeButton { get => map.altNegativeButton; }

        public string altPositiveButton { get => map.altPositiveButton; }

        /// <summary>
        /// Parsed on every access with invariant culture, so a decimal point reads the same in any
        /// locale; a non-numeric value throws here, not at load.
        /// </summary>
        public float gravity { get => Single.Parse(map.gravity, CultureInfo.InvariantCulture); }
        public float dead { get => Single.Parse(map.dead, CultureInfo.InvariantCulture); }
        public float sensitivity { get => Single.Parse(map.sensitivity, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Any nonzero stored value counts as true.
        /// </summary>
        public bool snap { get => map.snap != 0; }

        public bool invert { get => map.invert != 0; }

        /// <summary>
        /// Cast without a range check, so an unknown number yields an unnamed AxisType value.
        /// </summary>
        public AxisType type { get => (AxisType)map.type; }
        public int axis { get => map.axis; }
        public int joyNum { get => map.joyNum; }
    }
    public class InputManagerMapper
    {


        public int m_ObjectHideFlags { get; set; }
        public int serializedVersion { get; set; }

        public List<InputAxisMapper> m_Axes { get; set; }
    }


    public class InputManager
    {
        InputManagerMapper map;

        List<InputAxis> axes;
        /// <summary>
        /// Wraps each axis once in file order; Axes returns this same list, so lookups follow that
        /// order.
        /// </summary>
        public InputManager(InputManagerMapper map)
        {
            this.map = map;
            this.axes = new List<InputAxis>();
            foreach (var a in map.m_Axes)
            {
                this.axes.Add(new InputAxis(a));
            }
        }


        public int ObjectHideFlags { get => map.m_ObjectHideFlags; set => map.m_ObjectHideFlags = value; }
        public int SerializedVersion { get => map.serializedVersion; set => map.serializedVersion = value; }

        public List<InputAxis> Axes { get => axes; }
    }


    /// <summary>
    /// Root object that holds the top-level InputManager key.
    /// </summary>
    public class Class13Mapper
    {

        public InputManagerMapper InputManager { get; set; }

    }
}
