using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.IO;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("TilesetMetadata")]
    public class TilesetMetadata
    {
        #region Constructors

        public TilesetMetadata(Guid id, Image thumbnail)
        {
            this.Id = id;
            this.ThumbnailImage = thumbnail;
        }

        public TilesetMetadata() { }
        #endregion
        #region Public Properties
        
        [Key]
        public virtual Guid Id { get; protected set; }
        
        /// <summary>
        /// 100 px grayscale .png preview image
        /// </summary>
        [Column("Thumbnail")]
        public virtual byte[] _thumbnail { get; protected set; }

        [NotMapped]
        public Image ThumbnailImage
        {
            get
            {
                // A corrupt or unreadable stored thumbnail gives null instead of throwing to the
                // caller.
                try
                {
                    if (_thumbnail == null)
                        return null;

                    // Disposing the stream right after loading works in the usual case, but some
                    // image formats read lazily from the stream and may fail later.
                    using (var stream = new MemoryStream(_thumbnail))
                    {
                        return Image.FromStream(stream);
                    }
                }
                catch (IOException)
                {
                    // this may be raised in the event of a corrupt thumbnail in the database
                    // in a Stream where a overrun/EOF occurs unexpectedly or if an IO error
                    // such as a broken pipe occurs
                    return null;
                } 
                catch (ArgumentException)
                {
                    // this may be raised if the thumbnail byte[] that was retrieved doesn't 
                    // make sense to the Image.FromStream() method for example
                    return null;
                }
            }
            //We use a ConvertTo to handle bitmaps or png files. It will default to png format.
            set
            {
                // ImageConverter keeps the image's own encoding where it has one and otherwise
                // saves as png; a null value gives a null array.
                var converter = new ImageConverter();
                _thumbnail = value == null ? null : (byte[])converter.ConvertTo(value, typeof(byte[]));
            }
        }

        #endregion
    }
}
