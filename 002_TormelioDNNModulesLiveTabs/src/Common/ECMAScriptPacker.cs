using NUglify;

namespace Tormelio.DNN.Modules.LiveTabs.Common
{
    /// <summary>
    /// Packs the module's startup scripts; the minifying is NUglify's.
    /// </summary>
    public class ECMAScriptPacker
    {
        public enum PackerEncoding { Normal }

        private PackerEncoding _encoding;
        private bool _fastDecode;
        private bool _specialChars;

        public ECMAScriptPacker(PackerEncoding encoding, bool fastDecode, bool specialChars)
        {
            _encoding = encoding;
            _fastDecode = fastDecode;
            _specialChars = specialChars;
        }

        /// <summary>
        /// The packed script keeps its closing semicolon, so packed scripts can follow one another;
        /// a script that does not parse is returned as it is.
        /// </summary>
        public string Pack(string script)
        {
            UglifyResult result = Uglify.Js(script, new NUglify.JavaScript.CodeSettings { TermSemicolons = true });
            return result.HasErrors ? script : result.Code;
        }
    }
}
