/*
 * Runs a window that talks to a device over either a TCP client or a serial port, in frames that
 * start with byte 2 and a model letter, while replies are found by a 7 byte and, on serial, end at
 * a 4 byte. Connecting runs a test exchange up to four times. Installing splits a file into
 * 512-byte packets that are acknowledged one by one. Extraction runs on a worker thread that
 * requests a header and then each packet, writing them to disk. isStarted selects TCP or serial in
 * every helper, and mensajeMelvalio, stream and writer carry the header and open output between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Windows;
using Instalador_de_Certificados.Properties;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Diagnostics;


namespace Instalador_de_Certificados
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Payload size of one file packet; the 517-byte packet buffers in procesar_envio hold a
        /// 5-digit packet number followed by these 512 bytes.
        /// </summary>
        public enum DataSize : int
        {
            DATOS_EN_PAQ = 512
        };

        /// <summary>
        /// Used for every exchange while isStarted is false; the receive helpers return failure at
        /// once when it is not open.
        /// </summary>
        public SerialPort serialPort1;
        /// <summary>
        /// Whole file being installed; proceso_instalar replaces it with a 300000-byte buffer and
        /// trims it to the bytes actually read before handing it to procesar_envio.
        /// </summary>
        private byte[] archivo;
        /// <summary>
        /// Header values of the report being extracted: espera_rta_recep_arch fills type, packet
        /// count and byte count from packet 0 and updates the current packet number, and
        /// proceso_extraer reads them to drive its packet loop and build the closing frame.
        /// </summary>
        public mensaje mensajeMelvalio;
        /// <summary>
        /// Worker running proceso_extraer; it is aborted by the worker itself at the end, from the
        /// UI thread on cancel, and on window closing.
        /// </summary>
        private Thread ThreadExtraer;
        /// <summary>
        /// TCP connection used while isStarted is true; a new instance is created on each connect.
        /// </summary>
        public AsynchronousClient cliente;
        /// <summary>
        /// True while the TCP client is connected; every send and receive helper uses it to choose
        /// between cliente and serialPort1.
        /// </summary>
        public bool isStarted;
        /// <summary>
        /// Name read from the header of a report extraction; after the last packet the temporary
        /// file is copied to this name inside the destination folder.
        /// </summary>
        private string nombre_de_archivo;
        /// <summary>
        /// True while btn_extraer shows Cancelar; the extraction worker checks it before each
        /// packet and stops once it has been turned off.
        /// </summary>
        private bool funcionBtnCancelActive;
        /// <summary>
        /// Output opened when packet 0 arrives and appended to by later packets; it is closed at
        /// the last report packet and again by proceso_extraer when it finishes or stops.
        /// </summary>
        private FileStream stream;
        /// <summary>
        /// Wraps stream; each data packet is written through it.
        /// </summary>
        private BinaryWriter writer;
        private object lockThis = new Object();
        private List<TipoArchivoCombClass> ListaTipos = new List<TipoArchivoCombClass>();

        /// <summary>
        /// Installs a local file on the device. Report, CSR, SAF and SBF types are refused with a
        /// message; any other type is read into memory, sent by procesar_envio and the result
        /// shown. UI calls go through Dispatcher.Invoke so this can run on a worker thread.
        /// </summary>
        public void proceso_instalar(TipoArchivo tipo, String directorio)
        {
            int i, j;
            // Caps the file at 300000 bytes; a larger file overflows the array in the read loop,
            // and the outer catch reports it as an open error.
            this.archivo = new byte[300000];
            i = 0;
            j = 0;

            try
            {
                if (tipo == TipoArchivo.CSR || tipo == TipoArchivo.SAF || tipo == TipoArchivo.SBF ||
                    tipo == TipoArchivo.REPORTE_RES_TOT_Z || tipo == TipoArchivo.REPORTE_RES_TOT_DATE ||
                    tipo == TipoArchivo.REPORTE_CTD_DATE || tipo == TipoArchivo.REPORTE_RES_TOT_Z_SEC ||
                    tipo == TipoArchivo.REPORTE_RES_TOT_DATE_SEC || tipo == TipoArchivo.REPORTE_CTD_DATE_SEC ||
                    tipo == TipoArchivo.REPORTE_CTD_Z  || tipo == TipoArchivo.REPORTE_CTD_Z_SEC )
                {
                    MessageBox.Show("Este archivo se debe extraer, no cargar.");
                    return;
                }
                this.Dispatcher.Invoke((Action)(() =>
                        {
                            set_barra("Cargando Archivo...", 0);
                        }));
                FileStream fs = new FileStream(directorio, FileMode.Open, FileAccess.Read);
                try
                {
                    // FileStream.ReadByte gives each byte as it is and -1 at the end of the file,
                    // so each byte is stored until then.
                    while (i != -1)
                    {
                        i = fs.ReadByte();
                        if (i != -1)
                        {
                            this.archivo[j++] = Convert.ToByte(i);
                        }
                    }
                }
                finally
                {
                    // The file is closed even when it is larger than the buffer or a read throws.
                    fs.Close();
                }

                // Extraction is disabled during the transfer and re-enabled at the end; if an
                // exception reaches the catch it stays disabled.
                this.Dispatcher.Invoke((Action)(() =>
                        {
                            set_barra("Archivo cargado correctamente...", 0);
                            deshabilitar_campos_conectado();
                        }));
                // Trims the buffer to the j bytes read, because procesar_envio takes
                // archivo.Length as the size for the header and the packet count; an empty file
                // gives length 0.
                Array.Resize(ref this.archivo, j);
                // The enum value becomes the 2-digit type field of the header and the type that
                // every acknowledgement must echo.
                if (procesar_envio(this.archivo, (int)tipo))
                {
                    MessageBox.Show("Archivo instalado corretamente.");
                }
                else
                {
                    MessageBox.Show("Se produjo un error en el equipo");
                }
                this.Dispatcher.Invoke((Action)(() =>
                        {
                            set_barra("Desocupado...", 0);
                            habilitar_campos_conectado();
                        }));

            }
            catch
            {
                // Any exception above, such as a missing file or an oversized one, ends here with
                // the same message, and the progress bar keeps its last text.
                MessageBox.Show("Error al abrir archivo, compruebe la dirección y vuelva a intentarlo.");
            }
            return;


        }
        public void proceso_instalar_QR(String directorio)
        {

        }
        /// <summary>
        /// Cleared by the first flush_tcp_port call, which then skips its poll.
        /// </summary>
        private bool primera_vez_tcp = true;//esto es para que la primera vezno busque datos en el puerto ... estupidez detestable
        /// <summary>
        /// Model letter placed after the start byte of every request and expected right after the 7
        /// marker in the replies read by espera_rta_archivo, espera_rta_recep_arch, esperar_rta_ok
        /// and esperar_rta_fecha.
        /// </summary>
        public char letra_modelo = 'N';
        /// <summary>
        /// Builds the controls, creates the serial port object and fills the address and port boxes
        /// from the saved settings, which btn_abrir_puerto_Click writes after each connect attempt.
        /// </summary>
        public MainWindow()
        {

            InitializeComponent();
            init_comboboxs();
            tbx_ip.Text = Instalador_de_Certificados.Properties.Settings.Default.IPServer;
            tbx_puerto.Text = Instalador_de_Certificados.Properties.Settings.Default.Puerto.ToString();

        }

        private static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
   
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        

        }

        /// <summary>
        /// Stops a running extraction, closes the serial port if it is open and closes the socket.
        /// Any exception, such as cliente being null when no connection was made, is swallowed so
        /// that the window still closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (this.ThreadExtraer != null && this.ThreadExtraer.IsAlive)
                {
                    this.ThreadExtraer.Abort();
                }

                if (this.serialPort1.IsOpen)
                {
                    this.serialPort1.Close();
                }
                this.cliente.cerrar_socket();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Checks the link by draining stale input, sending command 1 with no data and waiting for
        /// esperar_rta_ok to see a status of 1.
        /// </summary>
        private bool test_com()
        {
            byte[] dataByte = new byte[0];
            // isStarted true means TCP, so the socket is flushed; otherwise the serial input is
            // drained.
            if (isStarted)
                flush_tcp_port(cliente);
            else
                flush_serial_port(serialPort1);

            enviar_datos_prot_melvalio(letra_modelo, 1, 1, dataByte);
            if (esperar_rta_ok())
                return true;
            else
                return false;

        }
        /// <summary>
        /// Hace flush del puerto.
        /// </summary>
        /// <param name="port">Puerto serial</param>
        private void flush_serial_port(SerialPort port)
        {
            // Reads and discards whatever is already buffered, so an old reply is not taken as the
            // answer to the next request; a closed port is left alone.
            if (port.IsOpen)
            {
                while( port.BytesToRead>0 )
                    port.ReadByte();
            }
        }

        //Se agrego para el tcp. no hace nada en el caso del serial, el flush del peurto serial se hace en otro lado en esta clase
        private void flush_tcp_port(AsynchronousClient clt)
        {
            if (!primera_vez_tcp)
            {
                // Waits up to one second (Poll takes microseconds) and, if data is ready, discards
                // what one Receive call returns.
                if (clt.client.Poll(1000000, SelectMode.SelectRead))//si hay algo que leer
                {
                    clt.Receive(clt.client);
                }
            }
            else
                primera_vez_tcp = false;
        }


        /// <summary>
        /// Must run on the UI thread; worker code reaches it through Dispatcher.Invoke. Callers
        /// pass h as a percentage from 0 to 100.
        /// </summary>
        public void set_barra(String texto, int h)
        {
            this.text_estado.Content = texto;
            this.progressBar.Value = h;
        }

        /// <summary>
        /// Toggles the TCP connection. When disconnected it connects to the address and port in the
        /// text boxes and runs test_com up to four times, closing and reopening the socket after
        /// each failure; only a passing test enables extraction and locks the address fields. When
        /// connected it closes the socket and restores the disconnected controls. A non-numeric
        /// port makes Convert.ToInt32 throw, which ends in the outer catch.
        /// </summary>
        private void btn_abrir_puerto_Click(object sender, RoutedEventArgs e)
        {
            set_barra("Conectando, por favor espere...", 0);
            try
            {
                if (!isStarted) //Si el puerto esta apagado, conecta... 
                {
                    this.cliente = new AsynchronousClient();
                    if (cliente.StartClient(Convert.ToInt32(tbx_puerto.Text), tbx_ip.Text))
                    {
                        isStarted = true;
                        bool isTestOk = false;
                        deshabilitar_campos_conectado();
                        for (int intentos = 0; intentos < 4 && !isTestOk; intentos++)//Se hacen cuatro intentos... 
                        {
                            isTestOk = test_com();
                            if (!isTestOk)
                            {
                                cliente.cerrar_socket();
                                // The result of this reconnect is not checked; a failed one shows
                                // up as a failing test_com on the next pass.
                                cliente.StartClient(Convert.ToInt32(tbx_puerto.Text), tbx_ip.Text);
                            }

                        }
                        set_barra("Desocupado...", 0);
                        if (isTestOk)
                        {
                            habilitar_campos_conectado();
                            HabilitacionIPPuerto(false);
                            btn_abrir_puerto.Content = "3 - Cerrar Puerto";
                            MessageBox.Show("Comunicación OK");

                        }
                        else
                        {
                            MessageBox.Show("No se pudo comunicar con el equipo, verifique el puerto y la velocidad seleccionada");
                            deshabilitar_campos_conectado();
                        }
                    }
                    else//NO PUDO CONECTAR .... !!!
                    {
                        btn_abrir_puerto.Content = "1 - Conectar";
                        isStarted = false; //No se pudo conectar... se deja desconectado. 
                        MessageBox.Show("No se pudo conectar a " + tbx_ip.Text + ":" + tbx_puerto.Text);
                        deshabilitar_campos_conectado();
                        HabilitacionIPPuerto(true);
                    }
                    // Saved after both a successful and a failed connect, but not on disconnect.
                    Properties.Settings.Default.IPServer = tbx_ip.Text;
                    Properties.Settings.Default.Puerto = Convert.ToInt32(tbx_puerto.Text);
                    Properties.Settings.Default.Save();
                }
                else//Esta funcionando el puerto, era un btn cerrar puerto ... cerrar puerto
                {
                    // Errors while closing are ignored, so the controls are still reset.
                    try
                    {
                        cliente.cerrar_socket();
                    }
                    catch { ;}
                    btn_abrir_puerto.Content = "1 - Conectar";
                    isStarted = false;

                    deshabilitar_campos_conectado();
                    HabilitacionIPPuerto(true);
                }
            }
            catch
            {
                MessageBox.Show("Error al Abrir/Cerrar puerto");
            }
            set_barra("Desocupado...", 0);
        }


        /// <summary>
        /// With this type armar_pedido never reads the range, so btn_extraer_Click can pass a
        /// default represtot.
        /// </summary>
        private TipoArchivo get_type()
        {
            return TipoArchivo.REPORTE_ALMACENADO;
        }
        /// <summary>
        /// The button has two roles. When idle it asks for a destination folder, removes a leftover
        /// ReproteTemporal.txt there, starts proceso_extraer on ThreadExtraer and switches itself
        /// to Cancelar. When it shows Cancelar it only switches back and re-enables the connect
        /// button; the worker's per-packet check then sees the cleared flag and stops.
        /// </summary>
        private void btn_extraer_Click(object sender, RoutedEventArgs e)
        {
            represtot rango = new represtot();

            TipoArchivo tipoaux = get_type();

            System.Windows.Forms.FolderBrowserDialog Folderbrowse = new System.Windows.Forms.FolderBrowserDialog();

            try
            {
                if (!is_btn_extraer_cancel())//Si el botón extraer no esta en la función cancelar ...
                {

                    System.Windows.Forms.DialogResult result_folder = Folderbrowse.ShowDialog();
                    if (result_folder == System.Windows.Forms.DialogResult.OK)
                    {
                        string directorio_destino = Folderbrowse.SelectedPath;
                        if (File.Exists(directorio_destino + "\\ReproteTemporal.txt"))
                            File.Delete(directorio_destino + "\\ReproteTemporal.txt");

                        this.ThreadExtraer = new Thread(() => this.proceso_extraer(tipoaux, directorio_destino, rango, false));
                        ThreadExtraer.Start();
                        set_btn_extraer_cancel(true);
                    }
                    else
                    {
                        return;
                    }

                }
                else
                {
                    set_barra("Descarga Cancelada...", 0);
                    set_btn_extraer_cancel(false);
                    habilitar_btn_coneccion();
                }
            }
           catch
            {
                // Failures here, such as the dialog or the thread start throwing, are only written
                // to the console.
                System.Console.WriteLine("Error");
            }
        }
        /// <summary>
        /// Keeps funcionBtnCancelActive and the button text in step; it must run on the UI thread,
        /// which the worker reaches through Dispatcher.Invoke.
        /// </summary>
        private void set_btn_extraer_cancel(bool val)
        {
            if (val)//El botón tiene que tner la función cancelar
            {
                funcionBtnCancelActive = true;
                btn_extraer.Content = "Cancelar";
            }
            else
            {
                funcionBtnCancelActive = false;
                btn_extraer.Content = "2 - Descargar";
            }
        }
        private bool is_btn_extraer_cancel()
        {
            return funcionBtnCancelActive;

        }

        /// <summary>
        /// Only btn_extraer is affected; the connect button is handled by habilitar_btn_coneccion
        /// and deshabilitar_btn_coneccion.
        /// </summary>
        public void habilitar_campos_conectado()
        {
            btn_extraer.IsEnabled = true;
        }

        /// <summary>
        /// Passed false after a successful connect and true after a disconnect or a failed connect.
        /// </summary>
        public void HabilitacionIPPuerto(Boolean valor)
        {
            tbx_ip.IsEnabled = valor;
            tbx_puerto.IsEnabled = valor;
        }

        public void deshabilitar_campos_conectado()
        {
            btn_extraer.IsEnabled = false;
        }
        /// <summary>
        /// The extraction worker calls this while a download runs, and the status handlers turn the
        /// button back on.
        /// </summary>
        public void deshabilitar_btn_coneccion()
        {
            btn_abrir_puerto.IsEnabled = false;
        }

        public void habilitar_btn_coneccion()
        {
            btn_abrir_puerto.IsEnabled = true;

        }

        /// <summary>
        /// Shows the address labels, creates the SerialPort object without opening it and allocates
        /// an initial 100000-byte archivo buffer, which proceso_instalar later replaces.
        /// </summary>
        public void init_comboboxs()
        {
            lbl_ip.Visibility = Visibility.Visible;
            lbl_puerto.Visibility = Visibility.Visible;
            serialPort1 = new SerialPort();
            archivo = new byte[100000];
        }

        
        /// <summary>
        /// Espera respuesta del equipo
        /// </summary>
        /// <param name="num_esperado">Número de paquete esperado, retorna el número del siguiente paquete a esperar</param>
        /// <returns>falso o verdadero</returns>
        private bool espera_rta_archivo(int num_esperado, int tipo_esperado)
        {
            int contador = 0;
            int recibido = 0;
            int cmd_recibido = 0;
            int tipo_recibido = 0;
            int i = 0;
            byte[] rta = new byte[1000];
            bool res = false;

            // On serial, espera_inicio consumes bytes up to and including the 7 marker, and the
            // loop stores bytes up to but not including the 4 marker, so rta[0] is the model
            // letter.
            if (!isStarted)//Si el puerto serial esta prendido... 
            {
                if (!this.serialPort1.IsOpen)
                    return res;

                espera_inicio();

                contador = 0;
                // ReadByte blocks up to the port's read timeout; a frame with no 4 after 5000
                // bytes is rejected.
                do
                {
                    recibido = serialPort1.ReadByte();
                    if (recibido >= 0 && recibido != 4)
                    {
                        rta[i++] = Convert.ToByte(recibido);
                    }
                    contador++;
                }
                while (recibido != 4 && contador < 5000);
                if (recibido != 4)
                {
                    return res;
                }
                i = 0;
            }
            else//Si son por sockets...
            {
                // Waits up to 20 seconds (20000000 microseconds), and i then skips the first
                // received byte as the start marker. With no data a message is shown and rta keeps
                // its 1000 zero bytes, so the model letter check below fails.
                if (cliente.client.Poll(20000000, SelectMode.SelectRead))
                {
                    rta = cliente.Receive(cliente.client);
                    i++;
                }
                else
                {
                    MessageBox.Show("No se tiene respuesta del equipo.");
                }

            }

            //Esto comprueba el código del modelo
            if (rta[i++] != letra_modelo)
            {
                return res;
            }
            i += 2;//Sumamos los dos dap del número del equipo
            // The status field has 4 digits and only the last two are kept; for example 3470
            // leaves 70, which shows the sequence error message.
            int iRespuesta = FuncProtMelvalio.leer_int(rta, ref i, 4);
            iRespuesta %= 100;
            if (iRespuesta != 1)
            {
                switch (iRespuesta)
                {
                    case 70:
                        {
                            MessageBox.Show("Error de secuencia.");
                            break;
                        }
                    case 71:
                        {
                            MessageBox.Show("Error al instalar.");
                            break;
                        }
                    case 72:
                        {
                            MessageBox.Show("Estado incorrecto.");
                            break;
                        }
                }

                return res;
            }
            // After a status of 1 the next 4 digits are the command, and only 9100 can succeed.
            cmd_recibido = FuncProtMelvalio.leer_int(rta, ref i, 4);
            switch (cmd_recibido)
            {
                case 9100:
                    {
                        // The acknowledgement must carry the number after the one sent: header 0
                        // is matched by 1, packet 1 by 2, and so on.
                        num_esperado++;
                        cmd_recibido = FuncProtMelvalio.leer_int(rta, ref i, 5);
                        tipo_recibido = FuncProtMelvalio.leer_int(rta, ref i, 2);
                        if (cmd_recibido == num_esperado)
                        {
                            if (tipo_recibido == tipo_esperado)
                            {
                                return true;
                            }
                            else
                            {
                                MessageBox.Show("Error, se recibió un tipo de archivo incorrecto.");
                                return res;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Error de secuencia.");
                            return res;
                        }
                    }
            }
            return res;
        }
        /// <summary>
        /// Consumes serial bytes until a 7 arrives or 1000 bytes have been read, and each ReadByte
        /// can block up to the port's read timeout. The 7 itself is consumed, so the caller's next
        /// read is the model letter.
        /// </summary>
        private bool espera_inicio()
        {
            int i = 0;
            int recibido;
            do
            {
                recibido = serialPort1.ReadByte();
                i++;
            }
            while (recibido != 7 && i < 1000);
            if (i < 1000)
                return true;
            return false;
        }
        /// <summary>
        /// Sends a file with command 9100 in this order: header packet 0 carrying the type, packet
        /// count and byte count, then numbered 512-byte packets starting at 1, with
        /// espera_rta_archivo after each one. It stops at the first failed send or acknowledgement.
        /// For 1300 bytes, cantidad_paquetes is 1300 / 512 = 2, plus one for the 276-byte
        /// remainder, which gives 3.
        /// </summary>
        private bool procesar_envio(byte[] archivo, int tipo)
        {
            bool res = true;
            int tam_arch = 0;
            // 517 bytes hold a 5-digit packet number and 512 data bytes; the header uses the same
            // size, with its 5 + 2 + 5 + 10 = 22 digits followed by zeros.
            byte[] buff = new byte[517];
            int puntero = 0;
            int i = 0;
            tam_arch = archivo.Length;
            int cantidad_paquetes;
            int paquete_actual;
            paquete_actual = 0;
            cantidad_paquetes = tam_arch / (int)DataSize.DATOS_EN_PAQ;
            if (tam_arch % (int)DataSize.DATOS_EN_PAQ != 0)
                cantidad_paquetes++;


            puntero = 0;
            FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 5, 0);//el primero va 0
            FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 2, tipo);
            FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 5, cantidad_paquetes);
            FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 10, tam_arch);
            //Este for llena el resto del paquete con cero
            while (puntero < buff.Length)
            {
                buff[puntero++] = 0;
            }
            res = enviar_datos_prot_melvalio(letra_modelo, 1, 9100, buff);
            if (!res)
                return res;
            Console.WriteLine("Encabezado enviado\n");

            res = espera_rta_archivo(paquete_actual, tipo);
            if (!res)
            {
                return res;
            }
            Console.WriteLine("OK\n");

            paquete_actual++;
            //Envía los paqueted de 512, a excepción del último
            while (((paquete_actual < cantidad_paquetes) || (paquete_actual <= cantidad_paquetes && tam_arch % (int)DataSize.DATOS_EN_PAQ == 0)))

            {
                // The loop sends packets 1 to cantidad_paquetes - 1 when the size leaves a
                // remainder, and 1 to cantidad_paquetes when it divides by 512. For 1300 bytes it
                // sends packets 1 and 2 here and packet 3 below; for 1024 bytes it sends packets 1
                // and 2 here and nothing below.
                puntero = 0;
                Console.WriteLine("Enviando paquete n° " + paquete_actual + "\n");
                FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 5, paquete_actual);
                
                // Packet n carries file bytes from (n - 1) * 512, because packet 0 is the header;
                // the copy starts after the 5 number digits.
                Array.Copy(archivo, (paquete_actual - 1) * (int)DataSize.DATOS_EN_PAQ, buff, puntero, (int)DataSize.DATOS_EN_PAQ);

                res = enviar_datos_prot_melvalio(letra_modelo, 1, 9100, buff);
                if (!res)
                {
                    return res;
                }

                res = espera_rta_archivo(paquete_actual, tipo);

                // Invoke runs synchronously, so the captured paquete_actual still holds this
                // packet's number. Packet 2 of 3 shows 2 * 100 / 3 = 66. The bar is updated before
                // the result is checked, so on a failure it shows the percentage first and then
                // Error.
                this.Dispatcher.Invoke((Action)(() =>
                        {
                            set_barra("Enviando Archivo...", (paquete_actual * 100) / cantidad_paquetes);
                        }));
                if (!res)
                {
                    this.Dispatcher.Invoke((Action)(() =>
                        {
                            set_barra("Error...", 0);
                        }));
                    return res;
                }
                Console.WriteLine("OK\n");
                paquete_actual++;
            }
            
            //Envía el último paquete
            if (tam_arch % (int)DataSize.DATOS_EN_PAQ != 0)
            {
                puntero = 0;
                Console.WriteLine("Enviando paquete n° " + paquete_actual + "\n");
                FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 5, paquete_actual);
                // The last packet copies only the remainder, 1300 % 512 = 276 bytes from offset
                // 1024 in the example. The loop below then zeroes positions 276 + 5 = 281 to the
                // end, so no bytes of the previous packet remain.
                Array.Copy(archivo, (paquete_actual - 1) * (int)DataSize.DATOS_EN_PAQ, buff, puntero, tam_arch % (int)DataSize.DATOS_EN_PAQ);
                for (i = (tam_arch % (int)DataSize.DATOS_EN_PAQ) + 5; i < buff.Length; i++)
                    buff[i] = 0;
                res = enviar_datos_prot_melvalio(letra_modelo, 1, 9100, buff);
                if (!res)
                {
                    return res;
                }
                res = espera_rta_archivo(paquete_actual, tipo);
                if (!res)
                {
                    this.Dispatcher.Invoke((Action)(() =>
                        {
                            set_barra("Error al instalar archivo", 0);
                        }));
                    return res;
                }
                else
                {
                    // When the size divides by 512 this block is skipped, but the last loop pass
                    // already set the bar to cantidad_paquetes * 100 / cantidad_paquetes = 100.
                    this.Dispatcher.Invoke((Action)(() =>
                        {
                            set_barra("Archivo Instalado Correctamente...", 100);
                        }));
                    Console.WriteLine("OK\n");
                }
            }
            return res;
        }

        /// <summary>
        /// True for exactly the types matched by isReporteAlmacenado, isReporteFecha or isReporteZ.
        /// These types make espera_rta_recep_arch read a file name and write through a temporary
        /// file.
        /// </summary>
        private bool isReporte(int iTipo)
        {
            bool isRep = false;

            switch ((TipoArchivo)iTipo)
            {
                case TipoArchivo.REPORTE_RES_TOT_Z:
                case TipoArchivo.REPORTE_RES_TOT_DATE:
                case TipoArchivo.REPORTE_CTD_DATE:
                case TipoArchivo.REPORTE_RES_TOT_Z_SEC:
                case TipoArchivo.REPORTE_RES_TOT_DATE_SEC:
                case TipoArchivo.REPORTE_CTD_DATE_SEC:
                case TipoArchivo.REPORTE_CTD_Z:
                case TipoArchivo.REPORTE_CTD_Z_SEC:
                case TipoArchivo.REPORTE_ALMACENADO:
                case TipoArchivo.REPORTE_ALMACENADO_FAST:
                    isRep = true;
                    break;
            }
            return isRep;
        }
        private bool isReporteAlmacenado(int iTipo)
        {
            bool isRep = false;

            switch ((TipoArchivo)iTipo)
            {
                case TipoArchivo.REPORTE_ALMACENADO:
                case TipoArchivo.REPORTE_ALMACENADO_FAST:
                    isRep = true;
                    break;
            }
            return isRep;
        }
        /// <summary>
        /// Date-range types; armar_pedido appends two dates for them.
        /// </summary>
        private bool isReporteFecha(int iTipo)
        {
            bool isRes = false;

            switch ((TipoArchivo)iTipo)
            {
                case TipoArchivo.REPORTE_RES_TOT_DATE:
                case TipoArchivo.REPORTE_CTD_DATE:
                case TipoArchivo.REPORTE_RES_TOT_DATE_SEC:
                case TipoArchivo.REPORTE_CTD_DATE_SEC:
                    isRes = true;

                    break;
            }
            return isRes;
        }

        /// <summary>
        /// Z-range types; armar_pedido appends the desde and hasta numbers for them.
        /// </summary>
        private bool isReporteZ(int iTipo)
        {
            bool isRes = false;

            switch ((TipoArchivo)iTipo)
            {
                case TipoArchivo.REPORTE_RES_TOT_Z:
                case TipoArchivo.REPORTE_RES_TOT_Z_SEC:
                case TipoArchivo.REPORTE_CTD_Z:
                case TipoArchivo.REPORTE_CTD_Z_SEC:

                    isRes = true;
                    break;
            }
            return isRes;
        }

        /// <summary>
        /// Builds the data part of an extraction request. Stored reports get a 10-digit packet
        /// number and one mode digit (1 for REPORTE_ALMACENADO, 2 for the FAST variant) in 12
        /// bytes. Other reports get a 5-digit packet number and a 2-digit type in 24 bytes,
        /// followed by 16 digits of range: two dates for date types, two 8-digit numbers for Z
        /// types. Non-report types use 7 bytes. Unused tail bytes stay zero.
        /// </summary>
        private byte[] armar_pedido(int tipo, int numer_paquete, represtot rango)
        {
            int i = 0;
            byte[] buffer;
            if (isReporte(tipo))
            {
                if (isReporteAlmacenado(tipo))
                {
                    buffer = new byte[12];
                }
                else
                {
                    buffer = new byte[24];
                }
            }
            else
            {
                buffer = new byte[7];
            }
            if (isReporteAlmacenado(tipo))
            {
                FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 10, numer_paquete);
                if (tipo == (int)TipoArchivo.REPORTE_ALMACENADO)
                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 1, 1);
                else
                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 1, 2);

            }
            else
            {
                FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 5, numer_paquete);
                FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 2, tipo);
                if (isReporteFecha(tipo))
                {

                    // Each end is written as day (2 digits), month (2) and year (4), with desde
                    // first, so the range takes 16 digits.
                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 2, rango.date_desde.Day);
                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 2, rango.date_desde.Month);
                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 4, rango.date_desde.Year);

                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 2, rango.date_hasta.Day);
                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 2, rango.date_hasta.Month);
                    FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 4, rango.date_hasta.Year);
                }
                else if (isReporteZ(tipo))
                {
                    try
                    {
                        // Convert.ToInt16 throws for text that is not a number or lies outside
                        // -32768 to 32767; the catch then shows a message and returns an empty
                        // array.
                        FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 8, Convert.ToInt16(rango.desde));
                        FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 8, Convert.ToInt16(rango.hasta));
                    }
                    catch
                    {
                        MessageBox.Show("Debe ingresar valores \"Desde\" \"Hasta\" correctos");
                        return new byte[0];
                    }

                }
            }
            return buffer;
        }

        /// <summary>
        /// Returns true only when ruta resolves to a location strictly inside directorioBase. Both
        /// paths are made absolute, which resolves .. segments. The base gets exactly one trailing
        /// separator, so C:\out2\a does not match C:\out, and the base folder itself does not match
        /// either. The prefix test ignores case, and any path error gives false.
        /// </summary>
        private static bool ruta_dentro_de(String directorioBase, String ruta)
        {
            try
            {
                String baseCompleta = Path.GetFullPath(directorioBase).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                String rutaCompleta = Path.GetFullPath(ruta);
                return rutaCompleta.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Espera a que se reciba un paquete
        /// </summary>
        /// <param name="num_esperado">Es el numero de paquete esperado, si es el correcte lo pone en el siguiente numero de paq</param>
        /// <returns>Falso o verdadero</returns>
        private int espera_rta_recep_arch(ref int num_esperado, int tipo_esperado, String directorio_destino, bool isSec)
        {
            byte[] nombre;
            nombre = new byte[84];

            byte[] rta = new byte[100000];
            int contador = 0;
            int recibido = 0;
            int i = 0;
            int sn_cmd_ok = 1;
            contador = 0;
            int cns = 0;
            
            if (!isStarted)
            {                

                if (!this.serialPort1.IsOpen)
                    return -1;

                
                // On serial, bytes are skipped until the 7 marker, giving up after 10000. The 7 is
                // stored at rta[0] so the marker scan below finds it.
                while (serialPort1.ReadByte() != 7 && contador < 10000)
                {
                    contador++;
                }
                if (contador >= 10000)
                {
                    return -1;
                }
                contador = 0;
                recibido = 0;
                rta[i++] = 7;
                do
                {
                    // Polls without blocking, so an iteration with no input still counts and the
                    // 900000 limit bounds polls rather than bytes. A 4 ends the frame only once at
                    // least 537 bytes are stored, so a 4 byte among the data does not cut it
                    // short.
                    if (serialPort1.BytesToRead > 0)
                    {
                        recibido = serialPort1.ReadByte();
                    }
                    else
                    {
                        recibido = -1;
                    }
                    if (recibido >= 0)
                    {
                        rta[i++] = Convert.ToByte(recibido);
                    }
                    contador++;
                    if (recibido == 4 && i >= 537)
                        break;
                }
                while (contador < 900000);
                if (i == 0)
                    return -1;
                if (rta[i - 1] != 4)
                    return -1;

                // The checksum covers everything from the 7 up to the byte before the two checksum
                // bytes. A 540-byte frame, for example, is summed over its first 537 bytes and
                // compared with bytes 537 and 538.
                byte[] rta_aux;
                rta_aux = new byte[i - 3];
                for (int k = 0; k < i - 3; k++)
                    rta_aux[k] = rta[k];

                byte[] cks = FuncProtMelvalio.calcular_cksm(rta_aux);
                if (rta[i - 3] != cks[0] || rta[i - 2] != cks[1])
                    return -1;

                cns = i;
                i = 0;
            }
            else//Para el cliente Acsync ... 
            {
                // On TCP, one Receive call is taken as the whole reply and no checksum is checked
                // here; an empty array counts as a failure.
                rta = cliente.Receive(cliente.client);
                if (rta.Length == 0)
                    return -1;
                cns = rta.Length;


            }
            
            // Parses frames until the buffer is used up, or after the first one when isSec is
            // false; each frame begins by skipping to the next 7 marker.
            while (i < (cns - 1))
            {
                while (rta[i++] != 7)
                    if (i >= cns)
                        return -1;

                if (rta[i++] != letra_modelo)
                {
                    return -1;
                }
                // Skips the two equipment number digits.
                i += 2;

                
                sn_cmd_ok = FuncProtMelvalio.leer_int(rta, ref i, 4);
                sn_cmd_ok %= 100;

                if (sn_cmd_ok != 1)
                {
                    // Status 81 carries a 4-digit error number and 40 bytes of text, which are
                    // shown before the status is returned.
                    if (sn_cmd_ok == 81)//
                    {
                        int iError;
                        String sError = "";
                        iError = FuncProtMelvalio.leer_int(rta, ref i, 4);
                        sError = FuncProtMelvalio.leer_string(rta, ref i, 40);

                        MessageBox.Show("Error N° " + iError + " : " + sError);
                    }
                    return sn_cmd_ok;
                }

                int CmdActual = FuncProtMelvalio.leer_int(rta, ref i, 4);
                // 9110 replies number their packets with 5 digits and 9210 replies with 10,
                // matching the request formats built in armar_pedido.
                if (CmdActual == 9110 || CmdActual == 9210)
                {
                    int iDigitos;
                    if (CmdActual == 9110)
                        iDigitos = 5;
                    else
                        iDigitos = 10;
                    mensajeMelvalio.iNumPaqAct = FuncProtMelvalio.leer_int(rta, ref i, iDigitos);

                    // A reply for any packet other than the one requested returns -1, and
                    // proceso_extraer then stops with a read error.
                    if (mensajeMelvalio.iNumPaqAct != num_esperado )
                    {
                        return -1;
                    }
                    // Packet 0 is the header with type, packet count and total byte count. For
                    // report types it also carries an 84-byte UTF-8 name and 16 further bytes,
                    // which are skipped.
                    if (mensajeMelvalio.iNumPaqAct == 0)
                    {
                        mensajeMelvalio.iTipo = FuncProtMelvalio.leer_int(rta, ref i, 2);
                        mensajeMelvalio.iLongPaq = FuncProtMelvalio.leer_int(rta, ref i, iDigitos);
                        mensajeMelvalio.iLongBytes = FuncProtMelvalio.leer_int(rta, ref i, 10);
                        if (isReporte(mensajeMelvalio.iTipo))
                        {                            
                            Array.Copy(rta, i, nombre, 0, nombre.Length);
                            i += nombre.Length;
                            nombre_de_archivo = Encoding.UTF8.GetString(nombre, 0, nombre.Length);
                            i += 8;//date max
                            i += 8;//date min

                        }
                        switch ((TipoArchivo)mensajeMelvalio.iTipo)
                        {
                            case TipoArchivo.REPORTE_RES_TOT_Z:
                            case TipoArchivo.REPORTE_RES_TOT_DATE:
                            case TipoArchivo.REPORTE_CTD_DATE:
                            case TipoArchivo.REPORTE_RES_TOT_Z_SEC:
                            case TipoArchivo.REPORTE_RES_TOT_DATE_SEC:
                            case TipoArchivo.REPORTE_CTD_DATE_SEC:
                            case TipoArchivo.REPORTE_CTD_Z:
                            case TipoArchivo.REPORTE_CTD_Z_SEC:
                            case TipoArchivo.REPORTE_ALMACENADO:
                            case TipoArchivo.REPORTE_ALMACENADO_FAST:
                                {
                                    // Reports are appended to ReproteTemporal.txt inside the
                                    // folder and renamed at the last packet; any other type uses
                                    // directorio_destino itself as the output file path. Append
                                    // mode would extend a leftover file, and btn_extraer_Click
                                    // deletes the temporary file before starting.
                                    this.stream = new FileStream(directorio_destino + "\\ReproteTemporal.txt", FileMode.Append, FileAccess.Write);
                                    break;
                                }
                            default:
                                {
                                    this.stream = new FileStream(directorio_destino, FileMode.Append, FileAccess.Write);
                                    break;
                                    
                                }
                        }
                        this.writer = new BinaryWriter(this.stream);

                        // Skips the two checksum bytes and the end marker so that i lands where
                        // the next frame can start.
                        i += 3;
                        num_esperado++;
                    }
                    else
                    {
                        try
                        {
                            bool isLast = false;
                            byte[] archivo;
                            if (mensajeMelvalio.iNumPaqAct == mensajeMelvalio.iLongPaq)//Si es el último paquete ...
                            {
                                // The last packet holds the rest of the byte count; for example
                                // 1300 bytes give 1300 - 2 * 512 = 276 bytes in the last packet,
                                // and 1024 bytes give a full 512.
                                archivo = new byte[mensajeMelvalio.iLongBytes - (mensajeMelvalio.iNumPaqAct - 1) * (int)DataSize.DATOS_EN_PAQ];
                                isLast = true;
                            }
                            else
                            {
                                archivo = new byte[(int)DataSize.DATOS_EN_PAQ];
                            }
                            
                            try{
                                Array.Copy(rta, i, archivo, 0, archivo.Length);
                                // i advances by a full 512 even when a shorter last packet was
                                // copied.
                                i += (int)DataSize.DATOS_EN_PAQ;
                                writer.Write(archivo);
                                i += 3;
                                num_esperado++;
                            }
                            catch
                            {
                                MessageBox.Show("Error de escritura de archivo");
                                return -1;
                            }

                            //Esto es para el caso en el que el equipo manda un paquete de reporte... --Se cierra el archivo temporal
                            if (isLast && isReporte(mensajeMelvalio.iTipo))
                            {

                                // The final name comes from the header. ruta_dentro_de rejects any
                                // name that would resolve outside the destination folder, and in
                                // that case the data stays in the temporary file.
                                String pathTmp = directorio_destino + "\\ReproteTemporal.txt";
                                String pathDestino = directorio_destino + "\\" + nombre_de_archivo;
                                bool destinoValido = ruta_dentro_de(directorio_destino, pathDestino);

                                if (File.Exists(pathTmp))
                                {
                                    // The output is closed before the copy so the file is complete
                                    // and no longer held open; the temporary file is deleted only
                                    // after the copy exists.
                                    writer.Close();
                                    stream.Close();
                                    try
                                    {
                                        if (destinoValido)
                                            File.Copy(pathTmp, pathDestino, true);
                                        else
                                            MessageBox.Show("Error al cambiar nombre");
                                    }
                                    catch { MessageBox.Show("Error al cambiar nombre"); }

                                    if (destinoValido && File.Exists(pathDestino))
                                    {
                                        File.Delete(pathTmp);
                                    }
                                }
                                else
                                {
                                    MessageBox.Show("Error al intentar colocar el nombre");
                                }
                            }


                        }
                        catch
                        {
                            MessageBox.Show("Error al recibir el archivo.");
                            return -1;
                        }
                    }
                }
                if (!isSec)
                    break;
            }

            return sn_cmd_ok;
        }
        /// <summary>
        /// Espera por una respuesta OK
        /// </summary>
        /// <returns>falso o verdadero</returns>
        private bool esperar_rta_ok()
        {
            byte[] rta = new byte[1000];
            int i = 0;
            int recibido = 0;
            int j = 0;
            int sn_ok = 1;
            if (!isStarted)
            {
                if (!this.serialPort1.IsOpen)
                    return false;
                do
                {
                    if (serialPort1.BytesToRead > 0)
                    {
                        recibido = serialPort1.ReadByte();
                    }
                    i++;
                }
                while (recibido != 7 && i < 20000);
                if (i >= 20000)
                {
                    return false;
                }
                i = 0;
                recibido = 0;
                do
                {
                    if (serialPort1.BytesToRead > 0)
                    {
                        recibido = serialPort1.ReadByte();
                    }
                    else
                    {
                        recibido = -1;
                    }
                    if (recibido >= 0)
                    {
                        rta[j++] = Convert.ToByte(recibido);
                    }
                    i++;
                }
                while (recibido != 4 && i < 20000);
                if (i >= 20000)
                {
                    return false;
                }
                if (j == 0)
                    return false;
                if (rta[j - 1] != 4)
                    return false;
            }
            else
            {
                // Waits 0.8 seconds. With no data, the zero-filled 1000-byte buffer is scanned, no
                // 7 is found and the method returns false.
                if (cliente.client.Poll(800000, SelectMode.SelectRead))
                {
                    rta = cliente.Receive(cliente.client);
                }

                // Finds the first 7 marker and leaves j on the byte after it.
                do
                {
                    if (j >= rta.Length)
                        return false;
                }
                while (rta[j++] != 7);


            }
            if (rta[j++] != letra_modelo)
            {
                return false;
            }
            j += 2;
            //La respuesta el RTA, el estado y el sn_cmd, el último es el que nos interesa
            sn_ok = FuncProtMelvalio.leer_int(rta, ref j, 4);
            sn_ok %= 100;
            if (sn_ok != 1)
            {
                MessageBox.Show("Error en Test, numero: " + sn_ok);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Espera por un mensaje que es la repuesta de una fecha
        /// </summary>
        /// <param name="Zrec">Valor zetas recibido</param>
        /// <returns>falso o verdadero</returns>
        private DateTime? esperar_rta_fecha(ref int Zrec)
        {
            DateTime? fecha;
            byte[] rta = new byte[1000];
            int i = 0;
            int recibido = 0;
            int j = 0;
            int sn_ok = 1;
            if (!isStarted)
            {
                if (!this.serialPort1.IsOpen)
                    return null;
                do
                {
                    if (serialPort1.BytesToRead > 0)
                    {
                        recibido = serialPort1.ReadByte();
                    }
                    i++;
                }
                while (recibido != 7 && i < 50000);
                if (i >= 50000)
                {
                    return null;
                }
                i = 0;
                recibido = 0;
                do
                {
                    if (serialPort1.BytesToRead > 0)
                    {
                        recibido = serialPort1.ReadByte();
                    }
                    else
                    {
                        recibido = -1;
                    }
                    if (recibido >= 0)
                    {
                        rta[j++] = Convert.ToByte(recibido);
                    }
                    i++;
                }
                while (recibido != 4 && i < 50000);
                if (i >= 50000)
                {
                    return null;
                }
                if (j == 0)
                    return null;
                if (rta[j - 1] != 4)
                    return null;

            }
            else//si es por TCP
            {
                rta = cliente.Receive(cliente.client);
                do
                {
                    if (j >= rta.Length)
                        return null;
                }
                while (rta[j++] != 7);

            }
            if (rta[j++] != letra_modelo)
            {
                return null;
            }
            j += 2;
            sn_ok = FuncProtMelvalio.leer_int(rta, ref j, 4);
            sn_ok %= 100;
            int day, month, year;
            day = FuncProtMelvalio.leer_int(rta, ref j, 2);
            month = FuncProtMelvalio.leer_int(rta, ref j, 2);
            year = FuncProtMelvalio.leer_int(rta, ref j, 4);
            Zrec = FuncProtMelvalio.leer_int(rta, ref j, 4);
            try
            {
                fecha = new DateTime(year, month, day);
            }
            catch
            {
                MessageBox.Show("Error en recepción de Fecha");
                fecha = null;
            }
            return fecha;
        }

        /// <summary>
        /// Builds and sends one request frame: byte 2, the model letter, a 2-digit equipment
        /// number, a 4-digit command, the data, two checksum bytes and byte 4, followed by
        /// CantDumies zero bytes from the settings. The 11 in the size is the 1 + 1 + 2 + 4 + 2 + 1
        /// framing bytes, so 517 data bytes with no dummies give a 528-byte frame.
        /// </summary>
        public bool enviar_datos_prot_melvalio(char cCodMod, int cNumEquip, int iCmd, byte[] datos)
        {
            bool res = true;
            int i = 0;
            byte[] buffer = new byte[datos.Length + 11 + Instalador_de_Certificados.Properties.Settings.Default.CantDumies];
            if (!isStarted)
                flush_serial_port(serialPort1);
            // The equipment number and command must fit their 2- and 4-digit fields, so a value of
            // 100 or 10000 is refused before anything is sent.
            if (cNumEquip > 99)
            {
                return false;
            }
            if (iCmd > 9999)
            {
                return false;
            }
            if (!wake_up_prot())
                return false;
            buffer[i++] = 2;
            buffer[i++] = Convert.ToByte(cCodMod);
            FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 2, cNumEquip);
            FuncProtMelvalio.agregar_numero_ascii(buffer, ref i, 4, iCmd);
            Array.Copy(datos, 0, buffer, i, datos.Length);
            i += datos.Length;
            // The checksum is computed over the whole buffer while the checksum, end and dummy
            // positions are still zero.
            byte[] arreglo = FuncProtMelvalio.calcular_cksm(buffer);
            buffer[i++] = arreglo[0];
            buffer[i++] = arreglo[1];
            buffer[i++] = 4;
            // A failed write only shows a message; res stays true, so callers cannot see the
            // failure in the result.
            try
            {
                if (isStarted)
                    cliente.Send(cliente.client, buffer);
                else
                    this.serialPort1.Write(buffer, 0, buffer.Length);
            }
            catch
            {
                MessageBox.Show("Error al escribir en el puerto, verificar que el puerto se encuentra abierto corretamente");
            }
            return res;
        }

        /// <summary>
        /// Sends command 1526 with no data and shows either the error text or every field that
        /// DatosFiscales parses from the reply data.
        /// </summary>
        private void mostrar_datos_fiscales()
        {
            RtaCmd rta;
            String sMensaje;
            enviar_datos_prot_melvalio(letra_modelo, 1, 1526, new byte[0]);

            // Passes this window's port, client and mode to the static reader.
            rta = esperar_rta_generica(serialPort1,cliente,isStarted);
            if (rta.isErr())
                sMensaje = rta.string_err();
            else
            {
                DatosFiscales info = new DatosFiscales(rta.datos);
                sMensaje = info.getStrAll();
            }
            MessageBox.Show(sMensaje);            
        }
        /// <summary>
        /// Sends command 9120 twice, with the 2-digit values 7 and 8, and collects both recommended
        /// dates and Z numbers into one message. buff is reused, and puntero is reset before the
        /// second write.
        /// </summary>
        private void mostrar_fechas_Recomendadas()
        {
            byte[] buff = new byte[2];
            DateTime? date;
            String sMensaje = "";
            int iZrec = 0;

            int puntero = 0;

            FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 2, 7);
            enviar_datos_prot_melvalio(letra_modelo, 1, 9120, buff);

            date = esperar_rta_fecha(ref iZrec);
            sMensaje += "Fecha recomendada para Reporte Resumen de Totales: ";
            if (date != null)
            {
                sMensaje += date.Value.ToString("dd/MM/yyyy") + " Z recomendado:" + iZrec + "\n";
            }
            else
            {
                sMensaje += "Error en el pedido\n"; ;
            }
            puntero = 0;

            FuncProtMelvalio.agregar_numero_ascii(buff, ref puntero, 2, 8);
            enviar_datos_prot_melvalio(letra_modelo, 1, 9120, buff);
            date = esperar_rta_fecha(ref iZrec);

            sMensaje += "Fecha recomendada reporte CTD: ";
            if (date != null)
            {
                sMensaje += date.Value.ToString("dd/MM/yyyy");
                sMensaje += " Z recomendado:" + iZrec + "\n";
            }
            else
            {
                sMensaje += "Error en el pedido";
            }
            MessageBox.Show(sMensaje);
        }

        /// <summary>
        /// Returns rtaAux, which keeps its constructor values on every failure. On success iError
        /// holds the 2-digit status and datos the bytes after the status field, up to three bytes
        /// before the end of the array. On serial, Stopwatch limits of 20 seconds for the 7 and 10
        /// seconds for the 4 are checked in busy loops.
        /// </summary>
        public static RtaCmd esperar_rta_generica(SerialPort serialPort1, AsynchronousClient cliente, Boolean isStarted)//Static para usarlo desde la clase Farmacias ... 
        {
            Stopwatch timeOutTimer;             
            byte[] rta = new byte[1000];
            bool flag = false;
            int recibido = 0;
            int j = 0;
            int sn_ok = 1;
            RtaCmd rtaAux = new RtaCmd(new Byte[0], 0, -1);
            if (!isStarted)
            {
                if (!serialPort1.IsOpen)
                    return rtaAux;
                //Espera *
                timeOutTimer = new Stopwatch();      // "Ruller" para medir el tiempo                    
                timeOutTimer.Start();
                // Spins without sleeping until a 7 arrives or the timeout passes.
                while (!flag && recibido != 7)
                {
                    if (serialPort1.BytesToRead > 0)
                    {
                        recibido = serialPort1.ReadByte();
                    }

                    if (timeOutTimer.Elapsed > TimeSpan.FromSeconds(20))
                    {
                        flag = true;
                    }
                }
                if (flag)//No se recibio * ...
                {
                    return rtaAux;
                }
                flag = false;
                recibido = 0;
                //Espera 
                timeOutTimer.Restart();
                do
                {
                    if (serialPort1.BytesToRead > 0)
                    {
                        recibido = serialPort1.ReadByte();
                    }
                    else
                    {
                        recibido = -1;
                    }
                    if (recibido >= 0)
                    {
                        rta[j++] = Convert.ToByte(recibido);
                    }
                    if (timeOutTimer.Elapsed > TimeSpan.FromSeconds(10))
                    {
                        flag = true;
                    }

                }
                while (recibido != 4 && flag == false);
                if (flag) //Se demoró mucho en recibir la respuesta...
                {
                    return rtaAux;
                }
                if (j == 0)
                    return rtaAux;
                if (rta[j - 1] != 4)
                    return rtaAux;
            }
            else
            {
                // Waits up to 8 seconds (8000000 microseconds) for data, then makes one Receive
                // call.
                if (cliente.client.Poll(8 * 1000000, SelectMode.SelectRead))
                {
                    rta = cliente.Receive(cliente.client);
                }
                else
                {
                    MessageBox.Show("No se obtuvo Respuesta del equipo");
                    return rtaAux;
                }

                do
                {
                    if (j >= rta.Length)
                        return rtaAux;
                }
                while (rta[j++] != 7);


            }

            // Unlike the other readers this one checks for the letter N itself and not
            // letra_modelo.
            if (rta[j++] != 'N')
            {
                return rtaAux;
            }
            j += 2;
            sn_ok = FuncProtMelvalio.leer_int(rta, ref j, 4);
            sn_ok %= 100;
            rtaAux.iError = sn_ok;

            // The data length is counted from the array end. On the serial path rta stays 1000
            // bytes and j is 7 here, so datos is 1000 - 7 - 3 = 990 bytes, including the zero
            // tail.
            byte[] datosAux = new byte[rta.Length - j - 3];

            for (int k = 0; k < datosAux.Length; k++)
                datosAux[k] = rta[k + j];
            rtaAux.datos = datosAux;
            
            return rtaAux;
        }


        /// <summary>
        /// Returns true, so the wake-up check in enviar_datos_prot_melvalio always passes.
        /// </summary>
        public bool wake_up_prot()
        {
            return true;
        }
        /// <summary>
        /// proceso Extraer, extrae un archivo. TCP = nulleable => Si se usa el port serial.
        /// </summary>
        /// <param name="tipo"></param>
        /// <param name="directorio_destino"></param>
        /// <param name="rango"></param>
        public void proceso_extraer(TipoArchivo tipo, String directorio_destino, represtot rango, bool? bufferExt)
        {
            byte[] data;
            int intentos = 0;
            int paquetes_recibidos = 0;
            int i = 1;
            bool isSecuencial = true;
            int cmd;
            bool usarBuffer = false;
            int iNumPaqAux = 0;

            if ((tipo == TipoArchivo.REPORTE_ALMACENADO) || (tipo == TipoArchivo.REPORTE_ALMACENADO_FAST))
                cmd = 9210; //protocolo 0.5 - 9210   Extraer reporte Almacenado
            else                                        // 9210 - Nuevo Comando de Extracción de reportes Almacenados
                cmd = 9110; // 9110 - Extraer Reporte

            // isSecuencial is cleared before the status switch and set again only by status 1, so
            // only a header accepted on the first request leads to another round.
            while (isSecuencial)
            {

                paquetes_recibidos = 0;
                intentos = 0;
                i = 1;
                if (isStarted)
                    flush_tcp_port(cliente);
                else
                    flush_serial_port(serialPort1);

                data = armar_pedido((int)tipo, 0, rango);
                enviar_datos_prot_melvalio(letra_modelo, 1, cmd, data);

                this.Dispatcher.Invoke((Action)(() =>
                {
                    deshabilitar_btn_coneccion();
                    set_barra("Esperando Respuesta del dispositivo...", 0);
                }));

                iNumPaqAux = 0;

                // iNumPaqAux starts at 0, so only a header reply is accepted here.
                i = espera_rta_recep_arch(ref iNumPaqAux, (int)tipo, directorio_destino, usarBuffer);

                isSecuencial = false;
                switch (i)
                {
                    case 70://Error de secuencia de bytes
                        {
                            MessageBox.Show("Error de secuencia, intente nuevamente");

                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Desocupado...", 0);
                                habilitar_campos_conectado();
                                habilitar_btn_coneccion();
                                set_btn_extraer_cancel(false);
                            }));
                            // Abort called on the worker's own thread ends it at this point, so
                            // the return after it is not reached.
                            ThreadExtraer.Abort();
                            return;
                        }
                    case 73://Generando reporte Z
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Generando Archivo...", 0);
                                habilitar_btn_coneccion();
                            }));
                            break;
                        }
                    case 74://Faltan datos porq el reporte ya se encontraba generado.-
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Generando Archivo...", 0);
                                habilitar_btn_coneccion();
                            }));
                            break;
                        }
                    // Status 1 means the header was accepted and mensajeMelvalio now holds its
                    // counts.
                    case 1:
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Desocupado...", 0);
                            }));
                            if ((tipo != TipoArchivo.REPORTE_ALMACENADO) && (tipo != TipoArchivo.REPORTE_ALMACENADO_FAST))
                                MessageBox.Show("Ya existe un arhcivo en el equipo, se extraerá este archivo.");
                            isSecuencial = true;
                            break;
                        }

                    case 72://72:
                        {
                            MessageBox.Show("Estado del CF icorrecto.");
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Desocupado...", 0);
                                habilitar_campos_conectado();
                                habilitar_btn_coneccion();
                                set_btn_extraer_cancel(false);
                            }));
                            return;
                        }
                    case 10://Cheksum
                        {

                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Desocupado...", 0);
                                habilitar_campos_conectado();
                                habilitar_btn_coneccion();
                                set_btn_extraer_cancel(false);
                            }));

                            MessageBox.Show("Error de cheksum de comunicación");
                            ThreadExtraer.Abort();
                            return;
                        }
                    case 60:
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Desocupado...", 0);
                                habilitar_campos_conectado();
                                habilitar_btn_coneccion();
                                set_btn_extraer_cancel(false);
                                MessageBox.Show(this, "Descarga de Reportes Completa, no hay más reportes que descargar.");
                            }));
                            return;
                        }
                    case 77:
                        {

                            int punteroFecha = 0;
                            int iZrec = 0;
                            byte[] buff = new byte[2];


                            // The extraction type is sent as the 2-digit argument of command 9120,
                            // and the date and Z number in the reply are shown as the recommended
                            // starting values.
                            FuncProtMelvalio.agregar_numero_ascii(buff, ref punteroFecha, 2, (int)tipo);
                            enviar_datos_prot_melvalio(letra_modelo, 1, 9120, buff);

                            DateTime? date = esperar_rta_fecha(ref iZrec);
                            if (date != null)
                            {
                                MessageBox.Show("Valor de Fecha/Z \"desde\" Incorrecto, el recomendada es: " + date.Value.ToString("dd/MM/yyyy") + ", Z Recomendado: " + iZrec);
                            }
                            else
                            {
                                MessageBox.Show("Fecha/Z \"desde\" Incorrecto, verfique los recomendados y que el mismo no corresponda al día actual");
                            }
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                habilitar_campos_conectado();
                            }));
                            return;
                        }
                    case 78:
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                                {
                                    set_barra("Desocupado...", 0);
                                    habilitar_campos_conectado();
                                    habilitar_btn_coneccion();
                                    set_btn_extraer_cancel(false);
                                }));

                            MessageBox.Show("Fecha/Z \"hasta\" Incorrecta");
                            return;
                        }
                    case 79:
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                                {
                                    set_barra("Desocupado...", 0);
                                    habilitar_campos_conectado();
                                    habilitar_btn_coneccion();
                                    set_btn_extraer_cancel(false);
                                }));

                            MessageBox.Show("Error en el rango de pedido");
                            return;
                        }
                    case 80:
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                                {
                                    set_barra("Desocupado...", 0);
                                    habilitar_campos_conectado();
                                    habilitar_btn_coneccion();
                                    set_btn_extraer_cancel(false);
                                }));

                            MessageBox.Show("Error en la generación del archivo...");
                            return;
                        }
                    case 82:
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                                {
                                    set_barra("Desocupado...", 0);
                                    habilitar_campos_conectado();
                                    habilitar_btn_coneccion();
                                    set_btn_extraer_cancel(false);
                                }));
                            MessageBox.Show("Primero debe descargar el Reporte Resumen de Totales de este rango");
                            return;
                        }
                    default:
                        {
                            this.Dispatcher.Invoke((Action)(() =>
                                {
                                    set_barra("Desocupado...", 0);
                                    habilitar_campos_conectado();
                                    habilitar_btn_coneccion();
                                    set_btn_extraer_cancel(false);
                                }));
                            MessageBox.Show("Error número: " + i);
                            ThreadExtraer.Abort();
                            return;
                        }
                }
                // Retry loop for statuses 73 and 74. It re-requests the header every 4 seconds
                // until status 1 or 72, and counts every attempt except a 74 reply, giving up
                // after 10. Replies 73, 74, 1 inside the loop leave intentos at 2, and a 4-second
                // sleep follows even the last of them.
                while ((i != 1) && (intentos < 10) && (i != 72))
                {

                    data = armar_pedido((int)tipo, 0, rango);
                    enviar_datos_prot_melvalio(letra_modelo, 1, cmd, data);

                    iNumPaqAux = 0;
                    i = espera_rta_recep_arch(ref iNumPaqAux, (int)tipo, directorio_destino, usarBuffer);

                    if (i != 74)
                    {
                        intentos++;
                    }
                    Thread.Sleep(4000);
                }
                if (i == 72)
                {
                    MessageBox.Show("Estado del CF icorrecto, verifque que el menú sea el correcto y que la jornada actual este cerrada");
                    this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Desocupado...", 0);
                                habilitar_campos_conectado();
                                habilitar_btn_coneccion();
                                set_btn_extraer_cancel(false);
                            }));
                    ThreadExtraer.Abort();
                    return;
                }
                if (intentos >= 10)
                {
                    MessageBox.Show("No hay respuesta del equipo");
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        habilitar_campos_conectado();
                    }));
                    return;
                }
               
                // Data packets are numbered from 1. With usarBuffer false, each pass below
                // requests iNumPaqAct, and espera_rta_recep_arch advances paquetes_recibidos on
                // success.
                mensajeMelvalio.iNumPaqAct = 1; 
                if (usarBuffer)
                {
                    data = armar_pedido((int)tipo, mensajeMelvalio.iNumPaqAct, rango);                    
                    enviar_datos_prot_melvalio(letra_modelo, 1, cmd, data);
                    paquetes_recibidos++;

                }
                // For iLongPaq = 3 the passes request packets 1, 2 and 3; after packet 3 the
                // counter becomes 4 and the loop ends.
                while (paquetes_recibidos <= mensajeMelvalio.iLongPaq)
                {
                    if (!usarBuffer)
                    {
                        data = armar_pedido((int)tipo, mensajeMelvalio.iNumPaqAct, rango);
                        enviar_datos_prot_melvalio(letra_modelo, 1, cmd, data);
                        paquetes_recibidos = mensajeMelvalio.iNumPaqAct;
                    }
                    // Invoke is synchronous, so the cancel check runs on the UI thread before the
                    // next wait. Packet 2 of 4 shows 2 * 100 / 4 = 50. The return only leaves the
                    // lambda; stopping the worker relies on the Abort that the UI thread raises in
                    // ThreadExtraer.
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        set_barra("Recibiendo Archivos...", (paquetes_recibidos * 100) / mensajeMelvalio.iLongPaq);
                        if (!is_btn_extraer_cancel())
                        {
                            ThreadExtraer.Abort();
                            writer.Close();
                            stream.Close();
                            set_barra("Descarga Cancelada...", 0);
                            set_btn_extraer_cancel(false);
                            habilitar_btn_coneccion();
                            return;
                        }
                    }));

                    try
                    {
                        i = espera_rta_recep_arch(ref paquetes_recibidos, (int)tipo, directorio_destino, usarBuffer);
                        mensajeMelvalio.iNumPaqAct = paquetes_recibidos;
                    }

                    catch
                    {
                        MessageBox.Show("Error en la escritura del archivo.");
                        ThreadExtraer.Abort();

                        writer.Close();
                        stream.Close();

                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            habilitar_campos_conectado();
                        }));
                        return;
                    }

                    try
                    {
                        // Any status other than 1 stops the extraction, including -1 from a
                        // sequence, checksum or write failure.
                        if (i != 1)
                        {
                            MessageBox.Show("Error en la lectura del archivo.");

                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                set_barra("Desocupado...", 0);
                                habilitar_campos_conectado();
                                habilitar_btn_coneccion();
                            }));

                            ThreadExtraer.Abort();

                            writer.Close();
                            stream.Close();

                            return;
                        }
                    }
                    catch
                    {

                    }
                }

                //finalizar comunicacion
                data = new Byte[517];
                // The closing frame holds a packet number one past the last, in the same width as
                // the requests, then the mode digit or type and the packet count, then the
                // 10-digit byte count, padded with zeros to 517 bytes.
                int puntero = 0;
                if ((tipo == TipoArchivo.REPORTE_ALMACENADO) || (tipo == TipoArchivo.REPORTE_ALMACENADO_FAST)) // 9210 -NuevoComando de Extracción de reportes Almacenados 
                {

                    FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 10, mensajeMelvalio.iLongPaq + 1); //Cantidad de veces que desea bajar el mismo paquete (Num Paq Actual + 1)

                    if (tipo == TipoArchivo.REPORTE_ALMACENADO)
                        FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 1, 1);
                    else
                        FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 1, 2);


                    FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 10, mensajeMelvalio.iLongPaq);

                }
                else                            //9110
                {
                    FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 5, mensajeMelvalio.iLongPaq + 1);//Se suma 1 para variar el número y engañar al Melvalio

                    FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 2, mensajeMelvalio.iTipo);
                    FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 5, mensajeMelvalio.iLongPaq);
                }
                FuncProtMelvalio.agregar_numero_ascii(data, ref puntero, 10, mensajeMelvalio.iLongBytes);
                while (puntero < data.Length)
                {
                    data[puntero++] = 0;
                }
                // Sent three times without reading any reply; the output is closed after the first
                // send.
                enviar_datos_prot_melvalio(letra_modelo, 1, cmd, data);
                writer.Close();
                stream.Close();
                enviar_datos_prot_melvalio(letra_modelo, 1, cmd, data);
                enviar_datos_prot_melvalio(letra_modelo, 1, cmd, data);

                this.Dispatcher.Invoke((Action)(() =>
                {
                    set_barra("Recibiendo Archivos...", (paquetes_recibidos * 100) / mensajeMelvalio.iLongPaq);

                    // Same cancel check as in the packet loop, made after the closing frame and
                    // before any next round.
                    if (!is_btn_extraer_cancel())//Si se aplasto el botón cancelar, se cancela la descarga... 
                    {
                        ThreadExtraer.Abort();
                        writer.Close();
                        stream.Close();
                        set_barra("Descarga Cancelada...", 0);
                        set_btn_extraer_cancel(false);
                        habilitar_btn_coneccion();
                        return;
                    }
                }));
            }
            // Reached when a round ends without setting isSecuencial, which happens when the
            // header came through the 73 or 74 retry path. It resets the controls, and the worker
            // then aborts its own thread.
            this.Dispatcher.Invoke((Action)(() =>
            {
                set_barra("Desocupado...", 0);
                habilitar_campos_conectado();
                habilitar_btn_coneccion();
            }));
            ThreadExtraer.Abort();
        }
    }
}
