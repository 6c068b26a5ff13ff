namespace galnoria.com.IQCommLib
{

public enum IQBaudrates
{
    B115200 = 115200,
    B230400 = 230400,
    B460800 = 460800
}

public enum IQOperMode
{
    Boot = 0x00,
    IOLMaster = 0x01,
    IOLDevice = 0x02,
    IOLMonitor = 0x03,
    DirectMode = 0xFD,
}

public enum IQMstMode
{
    Inactive = 0x00, ///< Set 'Inactive' mode at 'Main' state of SM
    DO = 0x01, ///< 'SIO' mode
    DI = 0x02, ///< Reserved
    Auto = 0x03, ///< Reserved
    Preoperate = 0x04, ///< Reserved
    Operate = 0x05 ///< Reserved
}

public enum IQDevState
{
    Inactive = 0x00, ///< Set 'Inactive' state at 'Main' state of SM
    SIO = 0x01, ///< 'SIO' state
    Startup = 0x02, ///< 'Startup' state
    Preoperate = 0x03, ///< 'Pre-oprerate' state
    Operate = 0x04 ///< 'Operate' state
}

public enum IQMstState
{
    Inactive = 0x00, ///< 'Inactive' state
    DO = 0x01, ///< 'SIO' state
    DI = 0x02, ///< Reserved
    CheckFault = 0x03, ///< Reserved
    Preoperate = 0x04, ///< Reserved
    Operate = 0x05 ///< Reserved
}

/// <summary>
/// Channel codes passed with each SendRecv call to select the IO-Link or adapter interface.
/// </summary>
public enum IQCommChannel
{
    Error = 0x00,
    IOLink = 0x40,
    IQInterface = 0xC0
}

public enum IQCommand
{
    /**
* @brief Запись IQ-параметра
* @details Format:
  - 0 byte                  - IQ-parameter
*/
    WriteIQPar = 0x11,
    /**
* @brief Чтение IQ-параметра
* @details Format:
  - 0 byte                  - IQ-parameter
*/
    ReadIQPar = 0x12,

    /**
* @brief Управление питанием IO-Link порта
* @details Format:
  - 0 byte                  - power state
*/
    IQCOMM_IOL_POWER = 0x13,
    /**
* @brief Команда изменения режима работы адаптера
* @details Format:
  - 0 byte                  - new operational mode
*/
    SetOperMode = 0x21,
    /**
* @brief Команда получения статуса IO-Link мастера
* @details Format:
  - 0 byte                  - connection state [0 – no connection; 1 – DO state; 2 - ISDU state; 3 – ERR_CHECK_ERROR; 4 – split OPERATE/PREOPERATE; 5 – split OPERATE; 6 – split PREOPERATE]
  - 1 byte                  - split mode state
*/
    GetMstStatus = 0x22,
    /**
* @brief Команда для записи данных Process Data OUT (PD Out) устройству
* @details Format:
  - 0 byte                  - подтип команды [0 – byte array; 1 – bit array; 2 – 1 to 32 bit]
  - 1 byte (subtype 0)      - размер тела команды
  - 1 byte (not subtype 0)  - 1ый бит тела команды
  - 2 byte (not subtype 0)  - кол-во бит
  - 2 byte (subtype 0)      - начало тела команды
  - 3 byte (not subtype 0)  - начало тела команды
*/
    SetPDOut = 0x23,
    /**
* @brief Команда для записи ISDU устройству
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
  - 2 byte                  - размер тела команды
  - 3 byte                  - начало тела команды
*/
    ODWriteReq = 0x24,
    /**
* @brief Ответ на команду записи IO-Link устройства
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
*/
    ODWriteRsp = 0x25,
    /**
* @brief Команда для чтения ISDU с устройства
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
*/
    ODReadReq = 0x26,
    /**
* @brief Ответ на запрос чтения  IO-Link устройства
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
  - 2 byte                  - размер тела пакета
  - 3 byte                  - начало тела пакета
*/
    ODReadRsp = 0x27,
    /**
* @brief Команда получения событий, произошедших в IOLM/IO-Link устройстве
* @details Format:
  - 0 byte                  - количество событий
  - 1 byte                  - количество состалвявших события байт
  - все остальные байты - полученые события
*/
    GetEvent = 0x28,
    /**
* @brief Команда для записи ISDU устройству
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
  - 2 byte                  - размер тела команды
  - 3 byte                  - начало тела команды
*/
    ODWriteCashedReq = 0x29,
    /**
* @brief Включить быструю обработку ISDU (механизм вместо принятых ISDU не дожжидаться очередного циклического запроса (МСЕС=1) от устр, а сразу его формировать после приема от хоста
* @details Format:
  - 0 byte                  - Если 1 - включить, если 0 - выключить
*/
    FastProcessingIsdu = 0x2A,

    /**
* @brief Команда получения буфера
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
*/
    MST_IQCOMM_REQUEST_BUFFERED_ISDU = 0x30,
    /**
* @brief Запрос состояния устройства
*/
    GetDevStatus = 0x31,
    /**
* @brief Команда для записи информации в Process Data IN (PD In) о состоянии IO-Link устройства
* @details Format:
  - 0 byte                  - состояние устройства
*/
    SetPDIn = 0x32,
    /**
* @brief Команда  для запроса ISDU с устройства
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
*/
    GetODReq = 0x33,
    /**
* @brief Команда для отправки событий IQ интерфейсу
* @details Format:
  - 0 byte                  - кол-во событий
  - 1 byte                  - размер виц источника события
  - остальные байты - события
*/
    SendEvent = 0x34,
    /**
* @brief Команда для записи информации в Process Data IN (PD In) о состоянии IO-Link устройства
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
*/
    AddISDU = 0x35,
    /**
* @brief Команда удаления данных таблицы буферизированных ISDU
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
*/
    RemoveISDU = 0x36,
    /**
* @brief Команда удаления данных таблицы буферизированных ISDU
* @details Format:
*/
    RemoveAllISDU = 0x37,
    /**
* @brief Команда чтения данных таблицы буферизированных ISDU
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
*/
    GetISDUVal = 0x38,
    /**
* @brief Команда записи данных в таблицу буферизированных ISDU
* @details Format:
  - 0 byte                  - индекс соответствующего параметра устройства
  - 1 byte                  - субиндекс соответствующего параметра устройства
  - 2 byte                  - данные (размер зависит от значения ODLength устройства)
*/
    SetISDUVal = 0x39,
    /**
* @brief Команда получения таблицы буферизированных ISDU
* @details Format:
  - 0 byte                  - индекс таблицы
  - 1 byte                  - размер таблицы
  - 2 byte                  - данные таблицы (размер зависит от значения ODLength устройства)
*/
    GetISDU = 0x3A,
    /**
* @brief Не определена (Устарела)
*/
    GetTrace = 0x42,
    /**
* @brief Команда записи Direct Memory
* @details Format:
  - 0 byte (если равен 255) - расширенный адрес
  - 1 byte                  - адрес памяти / расширенный адрес
  - 2 byte                  - данные
*/
    WriteDM = 0x7D,
    /**
* @brief Команда чтения Direct Memory
* @details Format:
  - 0 byte (если равен 255) - расширенный адрес
  - 1 byte                  - адрес памяти / расширенный адрес
*/
    ReadDM = 0xFD
}

/// <summary>
/// Adapter parameter numbers. Reserved slots are kept so that the numbering stays contiguous.
/// </summary>
public enum IQPar
{
    IQParReserved0 = 0x00, ///< Зарезервирован
    IQParIQIOperMode = 1, ///< Рабочий режим адаптера [R/W]
    IQParBootVersion = 2, ///< Версия загрузчика адаптера [R/-]
    IQParApplVersion = 3, ///< Версия прошивки аддаптера [R/-]
    IQParTimeStamp = 4, ///< Дата и время прошивки адаптера [R/-]
    IQParProductInfo = 5, ///< Информация о адаптере [R/-]
    IQParFDSpeed = 6, ///< Скорость работы адаптера [R/W]
    IQParIOLPower = 7, ///< Состояние питания IO-Link порта [R/W]
    IQParGadgetID = 8, ///< Идентификатор клиентского приложения [R/W]
    IQParSWToolID = 9, ///< Идентификатор ПО приложения [R/-]
    IQParReserved10 = 10, ///< -
    IQParReserved11 = 11, ///< -
    IQParReserved12 = 12, ///< -
    IQParReserved13 = 13, ///< -
    IQParReserved14 = 14, ///< -
    IQParReserved15 = 15, ///< -
    // Адаптированный IO-Link стэк [SM/Active/Master mode]
    IQParMstStackVersion = 16, ///< Версия IO-Link стека в "Active" мастере [R/-]
    /// in "Active" master
    IQParReserved17 = 17,
    IQParReserved18 = 18,
    IQParReserved19 = 19,
    IQParConfigCycleTimeStartup = 20, ///< Время цикла в SIO режиме (очевидно, основное использование этого параметра в состоянии "Startup") [R/W]
    IQParConfigCycleTimePreoperate = 21, ///< Время цикла в режиме "Preoperate" [R/W]
    IQParConfigCycleTimeOperate = 22, ///< Время цикла в режиме "Operate" [R/W]
    IQParConfigRestOfCycleTime = 23, ///< Отсутствует в актуальной версии спецификации v1.1 [-]
    // Адаптированный IO-Link стэк [SM/Active/Device mode]
    IQParConfigRevisionID = 24, ///< IO-Link версия [R/W]
    /// in "Active" device
    IQParInspectionLevel = 25, ///< Уровень проверки параметров [-]
    IQParDeviceVendorID = 26, ///< IO-Link Vendor ID защищаемого устройства [R/W]
    IQParDeviceID = 27, ///< IO-Link Device ID защищаемого устройства [R/W]
    IQParDeviceFunctionID = 28, ///< Device function ID [R/-]
    IQParDeviceSernum = 29, ///< Серийный номер защищаемого устройства [-]
    IQParReserved30 = 30, ///< -
    IQParReserved31 = 31, ///< -
    IQParReserved32 = 32, ///< -
    IQParReserved33 = 33, ///< -
    IQParReserved34 = 34, ///< -
    IQParReserved35 = 35, ///< -
    IQParReserved36 = 36, ///< -
    IQParReserved37 = 37, ///< -
    IQParRebootDevice = 38, ///< Сброс питания IO-Link порта и переход в "SIO mode" [W/-]
    IQParResetParameters = 39, ///< Откат всех параметров адаптера к заводским установкам [W/-]
    // Адаптированный IO-Link стэк [SM/Passive/Master mode]
    // in	"Passive" master
    IQParMasterCycleTime = 40, ///< Значение времени цикла мастера при обмене данными в режиме CYCLE [R/-]
    IQParMinCycleTime = 41, ///< Минимально поддерживаемое время цикла в текущем состоянии мастера [R/-]
    IQParIsSIOSupported = 42, ///< Наличие у защищаемого устройства возможности работы в режиме SIO [R/-]
    IQParODLengthPreoperate = 43, ///< Размер полезного тела пакета обмена по ISDU (MODE_128_T0) в состоянии режиме Preoperate [R/-]
    IQParFrameTypeOperate = 44, ///< FrameType (тип фрейма обмена данными) защищаемого устройства [R/-]
    IQParODLengthOperate = 45, ///< Размер полезного тела пакета обмена по ISDU в Operate режиме [R/-]
    IQParIsISDUSupported = 46, ///< Возможность обмена данными по ISDU [R/-]
    IQParRealRevisionID = 47, ///< Версия IO-Link протокола защищаемого устройства [R/-]
    IQParPDInLength = 48, ///< Размер PDin защищаемого устройства [R/-]
    IQParPDOutLength = 49, ///< Размер PDout защищаемого устройства [R/-]
    IQParIsInterleaveMode = 50, ///< Наличие у защищаемого устройства возможности работы в режиме "interleave-mode" [R/-]
    IQParRealDeviceVendorID = 51, ///< Vendor ID защищаемого устройства [R/-]
    IQParRealDeviceID = 52, ///< Device ID защищаемого устройства [R/-]
    IQParRealDeviceFunctionID = 53, ///< Device Function ID защищаемого устройства [R/-]
    IQParRealDeviceSernum = 54, ///< Серийный номер защищаемого устройства [R/-
    IQParRealConnectionBaudrate = 55, ///< Скорость обмена IO-Link защищаемого устройства [R/-]
    // Не проработанные возможности. Помещены в 'Passive' master, так ка 'Guard' тob должен управляться
    // клиентским приложением. Но зачем тогда глобальные параметры?
    IQParReserved56 = 56,
    IQParReserved57 = 57,
    IQParReserved58 = 58,
    IQParReserved59 = 59,
    IQParDSActivState = 60, ///< DataStorage[ENABLED/DISABLED] flag [R/W]
    IQParDSDownloadEnable = 61, ///< Ignored
    IQParDSUploadEnable = 62, ///< Ignored
    IQParReserved63 = 63, ///< -
    IQParReserved64 = 64, ///< -
    IQParReserved65 = 65, ///< -
    IQParReserved66 = 66, ///< -
    IQParReserved67 = 67, ///< -
    IQParReserved68 = 68, ///< -
    IQParReserved69 = 69, ///< -
    IQParEMC_MseqCounter = 70, ///< Счетчик успешных сообщений от устройства [R/-]
    IQParEMCCycleTime = 71, ///< Установка МСЕС для протокола EMC [R/W]
    IQParEMCMstState = 72, ///< Состояние протокола EMC [R/-]
    IQParEMC_CKSErrCounter = 73, ///< Количество CKS не совпадений с устройством [R/-]
    IQParEMC_NoRspErrCounter = 74, ///< Количество случаев отсутствия ответа от устройства [R/-]
    IQParEMC_RspErrCounter = 75, ///< Количество неверных ответов от устройства [R/-]
    IQParEMC_AvaitedTstRsp = 76, ///< Зарезервирован
    IQParReserved77 = 77, ///< -
    IQParReserved78 = 78, ///< -
    IQParReserved79 = 79, ///< -
    IQParReserved80 = 80, ///< -
    IQParReserved81 = 81, ///< -
    IQParReserved82 = 82, ///< -
    IQParReserved83 = 83, ///< -
    IQParReserved84 = 84, ///< -
    IQParReserved85 = 85, ///< -
    IQParReserved86 = 86, ///< -
    IQParReserved87 = 87, ///< -
    IQParReserved88 = 88, ///< -
    IQParReserved89 = 89, ///< -
    /// <summary>
    /// Written as two bytes, where 0x01 0x00 switches cached mode on and 0x00 0x00 switches it off.
    /// </summary>
    IQParSetIsduCashedMode = 90,
    IQParReserved91 = 91, ///< -
    IQParReserved92 = 92, ///< -
    IQParReserved93 = 93, ///< -
    IQParReserved94 = 94, ///< -
    IQParReserved95 = 95, ///< -
    IQParReserved96 = 96, ///< -
    IQParReserved97 = 97, ///< -
    IQParReserved98 = 98, ///< -
    IQParReserved99 = 99, ///< -
    IQParSetSendInvalidMSeq = 100, ///< Использовать последовательность отправка команды стоп/старт для полной перезагрузки устройства с потерей соединения
    IQParReserved101 = 101, ///< -
    IQParReserved102 = 102, ///< -
    IQParReserved103 = 103, ///< -
    IQParReserved104 = 104, ///< -
    IQParReserved105 = 105, ///< -
    IQParReserved106 = 106, ///< -
    IQParReserved107 = 107, ///< -
    IQParReserved108 = 108, ///< -
    IQParReserved109 = 109, ///< -
    IQParReserved110 = 110, ///< -
    IQParReserved111 = 111, ///< -
    IQParReserved112 = 112, ///< -
    IQParReserved113 = 113, ///< -
    IQParReserved114 = 114, ///< -
    IQParReserved115 = 115, ///< -
    IQParReserved116 = 116, ///< -
    IQParReserved117 = 117, ///< -
    IQParReserved118 = 118, ///< -
    IQParReserved119 = 119, ///< -
    IQParReserved120 = 120, ///< -
    IQParReserved121 = 121, ///< -
    IQParReserved122 = 122, ///< -
    IQParReserved123 = 123, ///< -
    IQParReserved124 = 124, ///< -
    IQParReserved125 = 125, ///< -
    IQParReserved126 = 126, ///< -
    IQParDiagnoseData = 127, ///< Диагностическая информация [R/-]
    /// device parameters
    IQParDevStackVersion = 128, ///< Используемая версия IOL сатека в защищаемом устройстве
    IQParGenDevDirPage = 129, ///< Direct Parameter page для пользовательского устройства
    IQParGenDevSupportedBaudrate = 130, ///< Поддерживаемая скорость работы для пользовательского устройства
    IQParGenDevODRspMoment = 131, ///< Поддерживаемая задержка в МСЕС при ответе устройства на обращение по ISDU
    IQParGenDevUploadReqFlag = 132, ///< Поддерживается (=1) ли устройсвом набор процедуры загрузки данных протокола datastorage
    IQParGenDevISDUSetLength = 133, ///< Размер полезного тела пакета обмена по ISDU
    IQParGenDevMstCycTime = 134, ///< Желаемое время цикла в МСЕС для 
    IQParRedirectISDU = 135, ///< Индекс (0-15), по которому МСР будет обрабатываться на IOLD MPC
    IQParReserved136 = 136, ///< -
    IQParReserved137 = 137, ///< -
    IQParReserved138 = 138, ///< -
    IQParReserved139 = 139, ///< -
    IQParReserved140 = 140, ///< -
    IQParReserved141 = 141, ///< -
    IQParReserved142 = 142, ///< -
    IQParReserved143 = 143, ///< -
    IQParDevEMCMstTestMode = 144, ///< Тесторежим протокола EMC. Формат: Параметр. Элементы: 1 — Default Device. 2 — User test. 3 — Test OK. 4 — Test Error. [R/-]
    IQParDevEMCMstTestCounters = 145, ///< Формат: Параметр. Элементы: 1 байт — Количество сообщений в 1 цикле теста; 2,3 байты — Количество сообщений для тестирования; 4,5,6, 7 байты — Количество успешных тестов [R/-]
    IQParReserved146 = 146 ///< Должен ли внести сюда флаг IsDeviceUseIsdu [-]
}

public enum IQODReqType
{
    Write = 0x00,
    WriteErr = 0x01,
    Read = 0x02,
    ReadErr = 0x03
}

/// <summary>
/// The event mode, type and source values occupy separate bit ranges, so they can be combined with
/// OR into one byte.
/// </summary>
public enum IOLEventMode
{
    Reserved = 0x00,
    SingleShot = 0x40,
    Disappears = 0x80,
    Appears = 0xC0
}

public enum IOLEventSource
{
    Remote = 0x00,
    Local = 0x08,
}

public enum IOLEventType
{
    Reserved = 0x00,
    Notification = 0x10,
    Warning = 0x20,
    Error = 0x30
}

public enum IOLEventInstance
{
    Unknown = 0x00,
    PL = 0x01,
    DL = 0x02,
    AL = 0x03,
    Application = 0x04,
}

public enum IOLCommBaudrate
{
    COM1 = 0x00,
    COM2 = 0x01,
    COM3 = 0x02,
}
}
