/*
 * Serializable record of an attachment's name and size, with SizeAsText formatting the size
 * through Helpers.FormatFileSize each time it is read.
 */
using System;

namespace EmailClient.Model
{
    [Serializable]
    public class AttachmentModel
    {
        private string _name;
        private double _size;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public double Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public string SizeAsText
        {
            get
            {
                return Helpers.FormatFileSize(_size);
            }
        }
    }
}
