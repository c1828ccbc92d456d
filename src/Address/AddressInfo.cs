/*
 * Holds one resolved location as plain strings: a readable address, longitude in PointX, latitude
 * in PointY, a city code, and city and province names. Every property passes straight through to
 * its backing field with no checks, so any text, including null, is accepted. Instances are filled
 * either from the remote IP lookup or from fixed values for recognised address ranges.
 */
namespace altaTec.Address
{
    /// <summary>
    /// 地址信息
    /// </summary>
    public class AddressInfo
    {
        private string address;

        /// <summary>
        /// 准确地址
        /// </summary>
        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        private string pointX;

        /// <summary>
        /// 经度
        /// </summary>
        public string PointX
        {
            get { return pointX; }
            set { pointX = value; }
        }

        private string pointY;

        /// <summary>
        /// 纬度
        /// </summary>
        public string PointY
        {
            get { return pointY; }
            set { pointY = value; }
        }

        private string cityCode;

        /// <summary>
        /// 城市编码
        /// </summary>
        public string CityCode
        {
            get { return cityCode; }
            set { cityCode = value; }
        }

        private string city;

        /// <summary>
        /// 城市名称
        /// </summary>
        public string City
        {
            get { return city; }
            set { city = value; }
        }



        private string province;

        /// <summary>
        /// 省
        /// </summary>
        public string Province
        {
            get { return province; }
            set { province = value; }
        }


        /// <summary>
        /// Leaves every field null; callers set the properties they need afterwards.
        /// </summary>
        public AddressInfo()
        {

        }
    }
}
