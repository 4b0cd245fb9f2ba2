/*
 * Plain holder for one license: a name, the product description it belongs to, and the raw bytes.
 * SetLicensesAction writes Content to disk as an archive and extracts it; nothing here checks or
 * copies the values that are set.
 */
namespace InstInterface
{
    public class License : InstInterface.ILicense
    {
        private string name;
        private ProductDescription product;
        private byte[] content;

        public License()
          : base()
        {
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public ProductDescription Product
        {
            get
            {
                return this.product;
            }
            set
            {
                this.product = value;
            }
        }

        public byte[] Content
        {
            get
            {
                return this.content;
            }
            set
            {
                this.content = value;
            }
        }
    }
}
