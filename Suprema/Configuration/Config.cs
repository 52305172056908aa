using BioMini;
using BioMini.Resource;

namespace Suprema.Configuration
{
    //https://www.supremainc.com/dn/mp_file_download.asp?file_full_path=/upload/file/ufscanner_pro_windows_sdk_en_rev1.40_20190630_0ca160ece6.zip&file_name=ufscanner_pro_windows_sdk_en_rev1.40%5F20190630%2Ezip&board_code=mp%5Fdata&bp_idx=20543
    //https://forum.supremabiostar.com/index.php?/topic/5006-code-example-of-c-biominiufmatchercs/
    public class Config
    {
        public int Brightness;
        /// <summary>
        /// Not passed to the scanner by SupremaApi.
        /// </summary>
        public int Sensitivity;
        public bool DetectCore;
        /// <summary>
        /// An int rather than a bool, because it is passed as is to Scanner.DetectFake.
        /// </summary>
        public int DetectFake;
        public int TemplateType;
        
        /// <summary>
        /// Creates configuration with default properties values
        /// </summary>
        public Config()
        {
            this.Brightness = 200;
            
            //currently disabled
            this.Sensitivity = 4;
            this.DetectCore = false;

            //if 1 - nFakeScore value is needed
            this.DetectFake = 0;

            // Used by both scanner and matcher, so templates of different types will not compare.
            this.TemplateType = 2001;
        }

        /// <summary>
        /// Creates configuration
        /// </summary>
        /// <param name="brightness"></param>
        /// <param name="sensitivity"></param>
        /// <param name="detectCore"></param>
        /// <param name="detectFake"></param>
        /// <param name="templateType"></param>
        public Config(int brightness, int sensitivity, bool detectCore, int detectFake, int templateType)
        {
            
            this.Brightness = brightness;
            this.Sensitivity = sensitivity;
            this.DetectCore = detectCore;
            this.DetectFake = detectFake;

            this.TemplateType = templateType;
        }
    }
}
