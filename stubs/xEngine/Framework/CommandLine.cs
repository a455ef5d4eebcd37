// Stand-in for the maker's xEngine framework library: command-line switches.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace xEngine.Framework.CommandLine
{
   /// <summary>Marks a bool property as the switch --longName.</summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class OptionAttribute : Attribute
   {
      public OptionAttribute(string longName)
      {
         LongName = longName;
      }

      internal string LongName { get; }
      public string HelpText { get; set; }
   }

   /// <summary>Parser settings: where the usage goes.</summary>
   public class ParserSettings
   {
      public TextWriter HelpWriter { get; set; }
   }

   /// <summary>Sets the [Option] properties of an options object from --switches.</summary>
   public class Parser
   {
      private readonly ParserSettings m_settings = new ParserSettings();

      public Parser(Action<ParserSettings> configuration)
      {
         configuration?.Invoke(m_settings);
      }

      /// <summary>Sets each given switch's property to true. An unknown argument writes the usage, calls onFail and gives false.</summary>
      public bool ParseArgumentsStrict(string[] args, object options, Action onFail)
      {
         var props = options.GetType().GetProperties()
            .Select(p => new { p, opt = p.GetCustomAttribute<OptionAttribute>() }).Where(x => x.opt != null).ToList();
         foreach (var arg in args ?? new string[0])
         {
            var match = props.FirstOrDefault(x => arg == "--" + x.opt.LongName);
            if (match == null)
            {
               var help = m_settings.HelpWriter;
               help?.WriteLine();
               foreach (var x in props)
                  help?.WriteLine($"  --{x.opt.LongName,-20} {x.opt.HelpText}");
               help?.WriteLine($"Unknown option: {arg}");
               help?.Flush();
               onFail?.Invoke();
               return false;
            }
            match.p.SetValue(options, true);
         }
         return true;
      }
   }
}
