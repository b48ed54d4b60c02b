/*
 * Backs a WPF window that configures and drives IoT conveyor modules through an IoTCommunicator,
 * and sends one setting to a PLC through an UpperCommunicator over a SocketClient. Config is
 * loaded in the constructor and saved when the window closes. ConnectCmdEx builds the communicator
 * from Config and subscribes to its events. State pushes arrive through StateReceived and are
 * merged into a sorted ConveyorIOTStateItems on the UI thread. Parameter reads and writes go
 * through ReadParameter and WriteParameter, which throw when the module's reply disagrees with the
 * request, so callers either let the exception escape or catch it and show a message box.
 */
using HandyControl.Controls;
using IoTToolkit;
using ScadaCommunicator;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using Utilities;
using Utilities.Network;
using Utilities.Windows;
using Msgbox = System.Windows.MessageBox;
using WMsgbox = HandyControl.Controls.MessageBox;

namespace IoTToolkit.DRARELOR
{
    public partial class IoTToolkitVM : CommonViewModel
    {
        /// <summary>
        /// Last error text shown in a popup; paired with MessageBoxEjected to stop the same error
        /// from opening popup after popup.
        /// </summary>
        string ErrorMessage { get; set; }
        /// <summary>
        /// Set while an error popup is being shown and cleared when it returns OK or None; a repeat
        /// of the same message is only logged while this is set.
        /// </summary>
        bool MessageBoxEjected = false;

        /// <summary>
        /// Plain auto-property that raises no change notification; its current value is read only
        /// when BlockDisableChangedCmdEx runs.
        /// </summary>
        public bool BlockDisable { get; set; }

        /// <summary>
        /// Backing field that the commands read and replace; SetDisplayUniConveyorParamCmdEx edits
        /// its belt list in place without raising a change for CurrentParam.
        /// </summary>
        IoTParameter currentParam;
        public IoTParameter CurrentParam { get => currentParam; set => SetProperty(ref currentParam, value); }

        /// <summary>
        /// Starts at 1 and is the station used by the start/stop commands when their parameter is
        /// the string "Single".
        /// </summary>
        ushort stationIDToStart = 1;
        public ushort StationIDToStart { get => stationIDToStart; set => SetProperty(ref stationIDToStart, value); }

        /// <summary>
        /// Index of the belt shown in the UI; after each parameter read or write it is clamped to
        /// the new belt count minus one.
        /// </summary>
        int selectedConveyorIndex;
        public int SelectedConveyorIndex
        {
            get => selectedConveyorIndex;
            set => SetProperty(ref selectedConveyorIndex, value);
        }

        /// <summary>
        /// The setter raises no notification, so the state handler replaces this collection and
        /// then raises the change itself.
        /// </summary>
        public ObservableCollection<ConveyorIOTState> ConveyorIOTStateItems { get; set; } = new ObservableCollection<ConveyorIOTState>();
        bool connected;
        public bool Connected { get => connected; set => SetProperty(ref connected, value); }

        /// <summary>
        /// Value sent to the PLC by SetPLCESButtonNumCmdEx; unlike the other properties it raises
        /// PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        int eSButtonNum;
        public int ESButtonNum
        {
            get
            {
                return eSButtonNum;
            }

            set
            {
                eSButtonNum = value;
                RaisePropertyChanged("ESButtonNum");
            }
        }


        /// <summary>
        /// Created on the first PLC command and kept for the window's lifetime; received data is
        /// forwarded to PLCCommunicator.
        /// </summary>
        SocketClient PLCClient;


        public IoTToolkitConfig Config { get; set; }
        /// <summary>
        /// Null before the first connect and after DisconnectCmdEx; the parameter commands reach it
        /// only while Connected is true, through CanRWParam.
        /// </summary>
        public IoTCommunicator Communicator { get; private set; }
        /// <summary>
        /// Built once by ConnectCommunicator and never reset, so later PLC commands reuse the same
        /// client and communicator.
        /// </summary>
        public UpperCommunicator PLCCommunicator { get; private set; }


        public IoTToolkitVM()
        {
            // Path is relative to the process working directory; Save in OnWindowClosed writes
            // edited settings, including automation selections, back to it.
            Config = new IoTToolkitConfig("./IoTToolkitConfig.xml", true);
            CurrentParam = new IoTParameter { StationNo = 1 };
        }



        /// <summary>
        /// Saves Config first and then disconnects the IoT communicator if one exists.
        /// </summary>
        protected override void OnWindowClosed()
        {
            base.OnWindowClosed();
            Config.Save();
            Communicator?.Disconnect();
        }

        /// <summary>
        /// Every error is logged. A popup opens when the message differs from the last one shown,
        /// or when no popup is flagged as open. For example, error "A" shows a box; a second "A"
        /// that arrives before that box returns is only logged; "B" shows a new box straight away.
        /// </summary>
        private void Communicator_ErrorOccurred(object sender, ErrorOccurredEventArgs e)
        {
            Utilities.LogHelper.Exception("Communicator_ErrorOccurred" + e.Message, e.Exception);
            if (e.Message != ErrorMessage || !MessageBoxEjected)
            {
                MessageBoxEjected = true;
                ErrorMessage = e.Message;

                // View is passed as the owner so the box is tied to this window.
                var result = WMsgbox.Show(View, "接收数据时发生错误,请检查IOT模块上传的消息", "注意", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (result == MessageBoxResult.None || result == MessageBoxResult.OK)
                    MessageBoxEjected = false;
            }


        }



        /// <summary>
        /// Runs the update through Dispatcher.Invoke because the collection is bound to the UI.
        /// With ClearPreviousState set, the list is replaced by the pushed belts. Otherwise
        /// stations are merged: for each pushed station its old rows are removed and its new rows
        /// appended, and other stations stay as they were. For example, if station 1 has 2 rows and
        /// station 2 has 3, a push holding only station 2 with 2 rows leaves 2 + 2 rows.
        /// </summary>
        private void Communicator_StateReceived(object sender, StateReceivedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                if (Config.ClearPreviousState)
                {
                    ConveyorIOTStateItems.Clear();
                    foreach (IoTStateItem item in e.State.Items)
                    {
                        foreach (var conveyor in item.ConveyorIOTStateList)
                        {
                            ConveyorIOTStateItems.Add(conveyor);
                        }
                    }
                }
                else
                {
                    foreach (IoTStateItem item in e.State.Items)
                    {
                        if (ConveyorIOTStateItems.Where(si => si.StationNo == item.StationNo).Count() > 0)
                        {
                            // Rows are copied out first because removing from
                            // ConveyorIOTStateItems while enumerating a Where over it would throw
                            // InvalidOperationException.
                            List<ConveyorIOTState> conveyorIOTStates = new List<ConveyorIOTState>();
                            foreach (var state in ConveyorIOTStateItems.Where(si => si.StationNo == item.StationNo))
                            {
                                conveyorIOTStates.Add(state);
                            }
                            foreach (var s in conveyorIOTStates)
                            {
                                ConveyorIOTStateItems.Remove(s);
                            }
                        }
                        foreach (var conveyor in item.ConveyorIOTStateList)
                        {
                            ConveyorIOTStateItems.Add(conveyor);
                        }
                    }
                }

                // Rebuilds the collection sorted by station and then by belt, so merged rows,
                // which are appended at the end, appear in order.
                ConveyorIOTStateItems = new ObservableCollection<ConveyorIOTState>(
                    ConveyorIOTStateItems.OrderBy(c => c.StationNo).ThenBy(c => c.ConveyorNo).ToList());

                // Needed because assigning the property above raises nothing; without it, bindings
                // keep showing the old collection instance.
                RaisePropertyChanged("ConveyorIOTStateItems");
            });

        }

        #region connect

        #region connect command
        SimpleCommand _ConnectCmd;
        /// <summary>
        /// Enabled only while not connected; DisconnectCmd below is the mirror image.
        /// </summary>
        public virtual SimpleCommand ConnectCmd => _ConnectCmd ?? (_ConnectCmd = new SimpleCommand(ConnectCmdEx, () => !Connected, "连接IoT"));
        /// <summary>
        /// Tears down any previous communicator first so handlers are not attached twice. The
        /// timeout is set before Connect. Connected turns true only if Connect returns without
        /// throwing; otherwise the new Communicator stays assigned while Connected stays false.
        /// </summary>
        public virtual void ConnectCmdEx()
        {
            DisconnectCmdEx();
            Communicator = new IoTCommunicator(Config.SocketConfig);
            Communicator.ErrorOccurred += Communicator_ErrorOccurred;
            Communicator.StateReceived += Communicator_StateReceived;
            Communicator.DefaultTimeout = Config.DefaultTimeout;
            Communicator.Connect();
            Connected = true;
        }

        SimpleCommand _DisconnectCmd;
        public virtual SimpleCommand DisconnectCmd => _DisconnectCmd ?? (_DisconnectCmd = new SimpleCommand(DisconnectCmdEx, () => Connected, "断开连接"));
        /// <summary>
        /// When no communicator exists it only clears Connected, so ConnectCmdEx can call it
        /// unconditionally.
        /// </summary>
        public virtual void DisconnectCmdEx()
        {
            if (Communicator != null)
            {
                Communicator.Disconnect();
                Communicator.ErrorOccurred -= Communicator_ErrorOccurred;
                Communicator = null;
            }
            Connected = false;
        }

        #endregion

        #endregion

        #region read/write param
        SimpleCommand _WriteParameterCmd;
        public virtual SimpleCommand WriteParameterCmd => _WriteParameterCmd ?? (_WriteParameterCmd = new SimpleCommand(WriteParameterCmdEx, CanRWParam, "写入参数"));
        /// <summary>
        /// Sends CurrentParam and replaces it with the module's echoed copy. Exceptions from
        /// WriteParameter leave this method, so the success message appears only after a verified
        /// write.
        /// </summary>
        public virtual void WriteParameterCmdEx()
        {
            int oldConveyorIndex = SelectedConveyorIndex;
            CurrentParam = WriteParameter(currentParam);
            //比较新旧传送带数量，使显示的index不超过界限
            SelectedConveyorIndex = Math.Min(oldConveyorIndex, CurrentParam.ConveyorBeltNum - 1);
            ShowMessage("写入参数成功");
        }
        /// <summary>
        /// Writes the parameter and compares the reply field by field using CompareDifferent. A
        /// null or empty difference list counts as success. Otherwise it throws with the differing
        /// names and both data strings, so the caller sees exactly what the module changed.
        /// </summary>
        public virtual IoTParameter WriteParameter(IoTParameter parameter)
        {
            var result = Communicator.WriteParameter(parameter);
            var errorItems = result.CompareDifferent(parameter);

            if (errorItems != null && errorItems.Length > 0)
                throw new Exception("返回的参数与写入的不一致，参数名：" + string.Join(", ", errorItems)
                    + "\n写入的配置：" + parameter.CurrentDataStr + "\n返回的配置：" + result.CurrentDataStr);

            return result;
        }

        SimpleCommand _ReadParameterCmd;
        public virtual SimpleCommand ReadParameterCmd => _ReadParameterCmd ?? (_ReadParameterCmd = new SimpleCommand(ReadParameterCmdEx, CanRWParam, "读取参数"));
        public virtual void ReadParameterCmdEx()
        {
            int oldConveyorIndex = SelectedConveyorIndex;
            CurrentParam = ReadParameter(CurrentParam.StationNo);
            //比较新旧传送带数量，使显示的index不超过界限
            SelectedConveyorIndex = Math.Min(oldConveyorIndex, CurrentParam.ConveyorBeltNum - 1);
        }
        /// <summary>
        /// Rejects a reply whose station number differs from the one requested, so a reply from the
        /// wrong module is never shown or edited.
        /// </summary>
        public virtual IoTParameter ReadParameter(ushort id)
        {
            var result = Communicator.ReadParameter(id);
            if (result.StationNo != id)
                throw new Exception($"欲读取的站号（{id}）与返回的站号（{result.StationNo}）不一致");
            return result;
        }

        SimpleCommand _SeeNextCmd;
        public virtual SimpleCommand SeeNextCmd => _SeeNextCmd ?? (_SeeNextCmd = new SimpleCommand(SeeNextCmdEx, CanRWParam, "查看下一个模块"));
        /// <summary>
        /// Changes StationNo on the existing CurrentParam before reading. If the read throws, the
        /// object keeps the new station number but the old belt data.
        /// </summary>
        public virtual void SeeNextCmdEx()
        {
            CurrentParam.StationNo++;
            ReadParameterCmdEx();
        }

        SimpleCommand _SeePreviousCmd;
        public virtual SimpleCommand SeePreviousCmd => _SeePreviousCmd ?? (_SeePreviousCmd = new SimpleCommand(SeePreviousCmdEx, CanRWParam, "查看上一个模块"));
        /// <summary>
        /// Same as SeeNextCmdEx but moves to the previous station number.
        /// </summary>
        public virtual void SeePreviousCmdEx()
        {
            CurrentParam.StationNo--;
            ReadParameterCmdEx();
        }

        #endregion

        #region conveyor control
        /// <summary>
        /// Each gear command sends start = true with its own SpeedType to the station chosen by
        /// GetIDToStartStop; the five gears and sleep differ only in the SpeedType passed.
        /// </summary>
        SimpleCommand<object> _StartConveyorGear1Cmd;
        public virtual SimpleCommand<object> StartConveyorGear1Cmd => _StartConveyorGear1Cmd ?? (_StartConveyorGear1Cmd = new SimpleCommand<object>(StartConveyorGear1CmdEx, CanStartStop, "一档启动"));
        public virtual void StartConveyorGear1CmdEx(object param)
        {
            Communicator.StartStop(GetIDToStartStop(param), true, SpeedType.Low);
        }

        SimpleCommand<object> _StartConveyorGear2Cmd;
        public virtual SimpleCommand<object> StartConveyorGear2Cmd => _StartConveyorGear2Cmd ?? (_StartConveyorGear2Cmd = new SimpleCommand<object>(StartConveyorGear2CmdEx, CanStartStop, "二档启动"));
        public virtual void StartConveyorGear2CmdEx(object param)
        {
            Communicator.StartStop(GetIDToStartStop(param), true, SpeedType.Medium);
        }

        SimpleCommand<object> _StartConveyorGear3Cmd;
        public virtual SimpleCommand<object> StartConveyorGear3Cmd => _StartConveyorGear3Cmd ?? (_StartConveyorGear3Cmd = new SimpleCommand<object>(StartConveyorGear3CmdEx, CanStartStop, "三档启动"));
        public virtual void StartConveyorGear3CmdEx(object param)
        {
            Communicator.StartStop(GetIDToStartStop(param), true, SpeedType.High);
        }

        SimpleCommand<object> _StartConveyorGear4Cmd;
        public virtual SimpleCommand<object> StartConveyorGear4Cmd => _StartConveyorGear4Cmd ?? (_StartConveyorGear4Cmd = new SimpleCommand<object>(StartConveyorGear4CmdEx, CanStartStop, "四档启动"));
        public virtual void StartConveyorGear4CmdEx(object param)
        {
            Communicator.StartStop(GetIDToStartStop(param), true, SpeedType.Four);
        }

        SimpleCommand<object> _StartConveyorGear5Cmd;
        public virtual SimpleCommand<object> StartConveyorGear5Cmd => _StartConveyorGear5Cmd ?? (_StartConveyorGear5Cmd = new SimpleCommand<object>(StartConveyorGear5CmdEx, CanStartStop, "五档启动"));
        public virtual void StartConveyorGear5CmdEx(object param)
        {
            Communicator.StartStop(GetIDToStartStop(param), true, SpeedType.Five);
        }

        SimpleCommand<object> _StartConveyorSleepCmd;
        public virtual SimpleCommand<object> StartConveyorSleepCmd => _StartConveyorSleepCmd ?? (_StartConveyorSleepCmd = new SimpleCommand<object>(StartConveyorSleepCmdEx, CanStartStop, "休眠启动"));
        public virtual void StartConveyorSleepCmdEx(object param)
        {
            Communicator.StartStop(GetIDToStartStop(param), true, SpeedType.Sleep);
        }

        SimpleCommand<object> _StopConveyorCmd;
        public virtual SimpleCommand<object> StopConveyorCmd => _StopConveyorCmd ?? (_StopConveyorCmd = new SimpleCommand<object>(StopConveyorCmdEx, CanStartStop, "停止"));
        /// <summary>
        /// Stop sends start = false; SpeedType.Low is still passed because StartStop takes a speed
        /// argument.
        /// </summary>
        public virtual void StopConveyorCmdEx(object param)
        {
            Communicator.StartStop(GetIDToStartStop(param), false, SpeedType.Low);
        }



        /// <summary>
        /// Ignores its parameter and reads the connected field directly, giving the same result as
        /// the Connected property.
        /// </summary>
        private bool CanStartStop(object param)
        {
            return connected && OperationEnabled;
        }

        /// <summary>
        /// The string "Single" selects the station typed into StationIDToStart, and a state item
        /// selects its own station. Any other value yields null, which is passed to StartStop
        /// unchanged.
        /// </summary>
        private int? GetIDToStartStop(object param)
        {
            if (param is string s && s == "Single")
                return StationIDToStart;
            else if (param is IoTStateItem i)
                return i.StationNo;
            return null;
        }


        SimpleCommand _ResetCmd;
        /// <summary>
        /// Reset, EStop and BlockDisableChanged are built without a can-execute predicate, so their
        /// enabled state does not follow Connected.
        /// </summary>
        public virtual SimpleCommand ResetCmd => _ResetCmd ?? (_ResetCmd = new SimpleCommand(ResetCmdEx, "复位"));
        public virtual void ResetCmdEx()
        {
            Communicator.Reset();
        }

        SimpleCommand _EStopConveyorCmd;
        public virtual SimpleCommand EStopConveyorCmd => _EStopConveyorCmd ?? (_EStopConveyorCmd = new SimpleCommand(EStopConveyorCmdEx, "急停"));
        public virtual void EStopConveyorCmdEx()
        {
            Communicator.EStop();
        }

        SimpleCommand _BlockDisableChangedCmd;
        public virtual SimpleCommand BlockDisableChangedCmd => _BlockDisableChangedCmd ?? (_BlockDisableChangedCmd = new SimpleCommand(BlockDisableChangedCmdEx, "BlockCheckDisable"));
        public virtual void BlockDisableChangedCmdEx()
        {
            Communicator.BlockDisableChanged(BlockDisable);
        }

        #region SetPLCESButtonNum
        SimpleCommand _SetPLCESButtonNumCmd;
        public virtual SimpleCommand SetPLCESButtonNumCmd => _SetPLCESButtonNumCmd ??
            (_SetPLCESButtonNumCmd = new SimpleCommand(SetPLCESButtonNumCmdEx, "SetPLCESButtonNum"));
        /// <summary>
        /// Opens the PLC link on first use, then sends ESButtonNum under the property key "ESTPN"
        /// to the fixed CascadingDevice, using the values given in the call. The success message
        /// appears only if SetProperty returns without throwing.
        /// </summary>
        public virtual void SetPLCESButtonNumCmdEx()
        {
            ConnectCommunicator();
            PLCCommunicator.SetProperty(new CascadingDevice(9, 0), "ESTPN", ESButtonNum ,1000);
            ShowMessage("PLC急停按钮数发送成功");
        }
        
        /// <summary>
        /// Hands raw received bytes to PLCCommunicator so it can parse replies to the requests it
        /// sent through PLCClient.Send.
        /// </summary>
        private void UDPClient_MessageReceived(object sender, Utilities.Network.SocketMessageEventArgs args)
        {
            PLCCommunicator.OnMessageReveived(args.Data);
        }

        /// <summary>
        /// Runs once: after the first success PLCCommunicator is non-null and later calls return at
        /// once. If Connect throws, PLCCommunicator stays null and the next call builds a new
        /// client.
        /// </summary>
        private void ConnectCommunicator()
        {
            if (PLCCommunicator != null)
                return;
            PLCClient = new SocketClient(Config.PLCSocketConfig.IP, Config.PLCSocketConfig.Port);
            PLCClient.MessageReceived += UDPClient_MessageReceived;
            PLCClient.Connect();
            PLCCommunicator = new UpperCommunicator(PLCClient.Send);
        }
        
        
        

        #endregion

        #endregion

        #region automation

        #region SetUnifiedConveyorParamCmd

        SimpleCommand _SetUnifiedConveyorParamCmd;
        public virtual SimpleCommand SetUnifiedConveyorParamCmd => _SetUnifiedConveyorParamCmd ??
            (_SetUnifiedConveyorParamCmd = new SimpleCommand(SetUnifiedConveyorParamCmdEx, "SetUnifiedConveyorParam"));
        /// <summary>
        /// Reads the module named by ReferencedID from the device and checks ReferencedConveyorID
        /// against its belt count. It then copies each selected field group from that belt to every
        /// other belt and writes the module back. For example, with reference belt 2 and 4 belts,
        /// index 1 is the source and indices 0, 2 and 3 are overwritten. Failures become message
        /// boxes, and CurrentParam is not touched.
        /// </summary>
        public virtual void SetUnifiedConveyorParamCmdEx()
        {
            //未选取皮带编号(0)的设置跳过
            //皮带编号大于模块中的皮带总数(BeltNum)的设置跳过
            IoTParameter refParam;
            try
            {
                // Kept in its own try so that a failed read gives its own message and stops before
                // any write.
                refParam = ReadParameter(Config.Automation.ReferencedID);
            }
            catch(Exception ex)
            {
                ShowMessage("读取参考参数失败：" + ex.Message, true);
                return;
            }
            try
            {
                if (Config.Automation.ReferencedConveyorID > refParam.ConveyorBeltNum || Config.Automation.ReferencedConveyorID < 1)
                {
                    ShowMessage("选取皮带编号应大于0且不大于IOT模块的皮带数", true);
                    return;
                }

                var referenceConveyor = refParam.ConveyorBeltParaList[Config.Automation.ReferencedConveyorID - 1];
                // Bounded by ConveyorBeltNum rather than the list's Count.
                for(int i = 0; i < refParam.ConveyorBeltNum; i++)
                {
                    //跳过参考模块自身
                    if (i != Config.Automation.ReferencedConveyorID - 1)
                    {
                        // Each Set* flag in Config.Automation turns on the copy of one field
                        // group; the flags are independent.
                        if (Config.Automation.SetFunctionSwitch)
                        {
                            refParam.ConveyorBeltParaList[i].FuncSelectSwitch = referenceConveyor.FuncSelectSwitch;
                        }
                        if (Config.Automation.SetSpeed)
                        {
                            refParam.ConveyorBeltParaList[i].FirstSpeedTarget = referenceConveyor.FirstSpeedTarget;
                            refParam.ConveyorBeltParaList[i].SecondSpeedTarget = referenceConveyor.SecondSpeedTarget;
                            refParam.ConveyorBeltParaList[i].ThirdSpeedTarget = referenceConveyor.ThirdSpeedTarget;
                            refParam.ConveyorBeltParaList[i].FourthSpeedTarget = referenceConveyor.FourthSpeedTarget;
                            refParam.ConveyorBeltParaList[i].FifthSpeedTarget = referenceConveyor.FifthSpeedTarget;
                            refParam.ConveyorBeltParaList[i].DormancySpeedTarget = referenceConveyor.DormancySpeedTarget;
                        }
                        if (Config.Automation.SetFrequency)
                        {
                            refParam.ConveyorBeltParaList[i].FirstSpeedFrequency = referenceConveyor.FirstSpeedFrequency;
                            refParam.ConveyorBeltParaList[i].SecondSpeedFrequency = referenceConveyor.SecondSpeedFrequency;
                            refParam.ConveyorBeltParaList[i].ThirdSpeedFrequency = referenceConveyor.ThirdSpeedFrequency;
                            refParam.ConveyorBeltParaList[i].FourthSpeedFrequency = referenceConveyor.FourthSpeedFrequency;
                            refParam.ConveyorBeltParaList[i].FifthSpeedFrequency = referenceConveyor.FifthSpeedFrequency;
                            refParam.ConveyorBeltParaList[i].DormancySpeedFrequency = referenceConveyor.DormancySpeedFrequency;
                        }
                        if (Config.Automation.SetStartStopDelay)
                        {
                            refParam.ConveyorBeltParaList[i].StartDelayTime = referenceConveyor.StartDelayTime;
                            refParam.ConveyorBeltParaList[i].StopDelayTime = referenceConveyor.StopDelayTime;
                        }
                        if (Config.Automation.SetBlockCheckTime)
                        {
                            refParam.ConveyorBeltParaList[i].BlockCheckTime = referenceConveyor.BlockCheckTime;
                        }
                        if (Config.Automation.SetDormancyCheckTime)
                        {
                            refParam.ConveyorBeltParaList[i].DormancyCheckTime = referenceConveyor.DormancyCheckTime;
                        }
                    }
                }
                // WriteParameter checks the module's echo; a mismatch throws and ends up in the
                // catch below, skipping the success message.
                WriteParameter(refParam);
                ShowMessage("写入参数成功");
            }
            catch (Exception ex)
            {
                ShowMessage($"读取/写入模块{Config.Automation.ReferencedID}的参数失败：" + ex.Message, true);
            }
        }

        #endregion

        #region

        SimpleCommand _SetDisplayUniConveyorParamCmd;
        public virtual SimpleCommand SetDisplayUniConveyorParamCmd => _SetDisplayUniConveyorParamCmd ??
            (_SetDisplayUniConveyorParamCmd = new SimpleCommand(SetDisplayUniConveyorParamCmdEx, "SetDisplayConveyorParam"));
        /// <summary>
        /// Same belt-to-belt copy as SetUnifiedConveyorParamCmdEx, but on the displayed
        /// CurrentParam, with no device I/O. The edits reach the module only through a later
        /// WriteParameterCmd. The range check uses ConveyorBeltNum, while the loop walks the whole
        /// list.
        /// </summary>
        public virtual void SetDisplayUniConveyorParamCmdEx()
        {
            if (Config.Automation.ReferencedConveyorID > currentParam.ConveyorBeltNum || Config.Automation.ReferencedConveyorID < 1)
            {
                ShowMessage("选取皮带编号应大于0且不大于IOT模块的皮带数", true);
                return;
            }

            var referenceConveyorIndex = Config.Automation.ReferencedConveyorID - 1;
            foreach (var conveyor in CurrentParam.ConveyorBeltParaList)
            {
                //跳过参考模块自身
                if (CurrentParam.ConveyorBeltParaList.IndexOf(conveyor) != Config.Automation.ReferencedConveyorID - 1)
                {
                    if (Config.Automation.SetFunctionSwitch)
                        conveyor.FuncSelectSwitch = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].FuncSelectSwitch;
                    if (Config.Automation.SetSpeed)
                    {
                        conveyor.FirstSpeedTarget = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].FirstSpeedTarget;
                        conveyor.SecondSpeedTarget = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].SecondSpeedTarget;
                        conveyor.ThirdSpeedTarget = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].ThirdSpeedTarget;
                        conveyor.FourthSpeedTarget = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].FourthSpeedTarget;
                        conveyor.FifthSpeedTarget = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].FifthSpeedTarget;
                        conveyor.DormancySpeedTarget = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].DormancySpeedTarget;
                    }
                    if (Config.Automation.SetFrequency)
                    {
                        conveyor.FirstSpeedFrequency = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].FirstSpeedFrequency;
                        conveyor.SecondSpeedFrequency = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].SecondSpeedFrequency;
                        conveyor.ThirdSpeedFrequency = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].ThirdSpeedFrequency;
                        conveyor.FourthSpeedFrequency = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].FourthSpeedFrequency;
                        conveyor.FifthSpeedFrequency = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].FifthSpeedFrequency;
                        conveyor.DormancySpeedFrequency = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].DormancySpeedFrequency;
                    }
                    if (Config.Automation.SetStartStopDelay)
                    {
                        conveyor.StartDelayTime = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].StartDelayTime;
                        conveyor.StopDelayTime = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].StopDelayTime;
                    }
                    if (Config.Automation.SetBlockCheckTime)
                        conveyor.BlockCheckTime = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].BlockCheckTime;
                    if (Config.Automation.SetDormancyCheckTime)
                        conveyor.DormancyCheckTime = CurrentParam.ConveyorBeltParaList[referenceConveyorIndex].DormancyCheckTime;
                }
            }
        }
        #endregion



        #region SelectAllCmd

        SimpleCommand<object> _SelectAllParamCmd;
        public virtual SimpleCommand<object> SelectAllParamCmd => _SelectAllParamCmd ??
            (_SelectAllParamCmd = new SimpleCommand<object>(SelectAllParamCmdEx, "SelectAllParam"));
        /// <summary>
        /// "Unselect" clears all flags and any other parameter sets them. Only config nodes whose
        /// name starts with "Set" are touched, which are the field-group switches the two copy
        /// commands read.
        /// </summary>
        public virtual void SelectAllParamCmdEx(object param)
        {
            if (param is string s && s == "Unselect")
            {
                foreach (var key in Config.Automation.ConfigNodes.Keys)
                {
                    if (key.Name.StartsWith("Set")) Config.Automation.SetValue(key, false);
                }
            }
            else
            {
                foreach (var key in Config.Automation.ConfigNodes.Keys)
                {
                    if (key.Name.StartsWith("Set")) Config.Automation.SetValue(key, true);
                }
            }
        }
        #endregion
        SimpleCommand _SetRelationCmd;

        public virtual SimpleCommand SetRelationCmd => _SetRelationCmd ?? (_SetRelationCmd = new SimpleCommand(SetRelationCmdEx, CanRWParam, "设置上下游关系"));
        /// <summary>
        /// Parses IDRelations, split on ASCII or full-width commas, into byte station numbers and
        /// chains them. Each module's upstream is the previous one and its downstream is the next
        /// one. The first module's upstream and the last module's downstream are HeadersID. For
        /// example, "3,5,7" with header 1 gives 3(up 1, down 5), 5(up 3, down 7) and 7(up 5, down
        /// 1). A parse error from Convert.ToByte is thrown before the try.
        /// </summary>
        public virtual void SetRelationCmdEx()
        {
            byte[] ids = Config.Automation.IDRelations.Split(new char[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => Convert.ToByte(id)).ToArray();
            // Declared outside the loop so the catch can report which station failed. Modules
            // written before that failure keep their new links.
            byte i = 0;
            ushort headers = Config.Automation.HeadersID;
            try
            {
                for (i = 0; i < ids.Length; i++)
                {
                    var param = ReadParameter(ids[i]);
                    param.UpStreamNo = i == 0 ? headers : ids[i - 1];
                    param.DownStreamNo = i == ids.Length - 1 ? headers : ids[i + 1];
                    WriteParameter(param);
                }
            }
            catch (Exception ex)
            {
                ShowMessage($"读取/写入模块{ids[i]}的参数失败：" + ex.Message, true);
            }
        }
        #endregion


        /// <summary>
        /// Shared can-execute predicate for the parameter and relation commands: connected and
        /// operations enabled.
        /// </summary>
        private bool CanRWParam()
        {
            return Connected && OperationEnabled;
        }
        /// <summary>
        /// Errors use the warning icon and the "注意" title; other messages use the information icon
        /// and the "提示" title; both are owned by View.
        /// </summary>
        private void ShowMessage(string message, bool isError = false)
        {
            if (isError)
                WMsgbox.Show(View, message, "注意", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                WMsgbox.Show(View, message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
