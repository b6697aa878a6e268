-- ZalneVo middleware database (SQL Server).

CREATE TABLE dbo.conf_interfaces (
    id_conf                   INT IDENTITY(1,1) PRIMARY KEY,
    fla_tipo_equipo           NVARCHAR(50)  NOT NULL,
    val_alias                 NVARCHAR(50)  NOT NULL,
    fla_test_result           NVARCHAR(10)  NOT NULL,   -- 'test' o 'result'
    nom_parametro             NVARCHAR(100) NULL,
    val_parametro             NVARCHAR(100) NULL,       -- código del analizador
    nom_parametro_edelphyn    NVARCHAR(100) NULL,
    val_homologacion_edelphyn INT           NULL,       -- id de prueba o de resultado en el LIS
    fla_val_cuantitativo      BIT           NULL,
    fla_sufijo                BIT           NULL,
    des_sufijo                NVARCHAR(50)  NULL
);

CREATE TABLE dbo.log_in_mensajeria (
    id_log      BIGINT IDENTITY(1,1) PRIMARY KEY,
    fecha_log   DATETIME      NOT NULL,
    mensaje_raw NVARCHAR(MAX) NULL,
    alias       NVARCHAR(50)  NULL,
    estatus_msj INT           NOT NULL
);

CREATE TABLE dbo.tra_resultados_middleware (
    id_resultado_middleware     BIGINT IDENTITY(1,1) PRIMARY KEY,
    id_resultado                AS (id_resultado_middleware),
    tipo_analizador             NVARCHAR(50)  NULL,
    alias_analizador            NVARCHAR(50)  NULL,
    muestra                     NVARCHAR(50)  NULL,
    codigo_prueba_analizador    NVARCHAR(100) NULL,
    codigo_resultado_analizador NVARCHAR(MAX) NULL,
    id_prueba_lis               INT           NULL,
    id_resultado_lis            INT           NULL,
    tipo_mensaje                NVARCHAR(20)  NULL,
    fla_qc                      BIT           NOT NULL,
    fla_homologado              BIT           NOT NULL,
    fla_enviado_lis             BIT           NOT NULL,
    fla_error                   BIT           NOT NULL,
    raw_resultado               NVARCHAR(MAX) NULL,
    fec_resultado               DATETIME      NULL,
    fec_creacion                DATETIME      NOT NULL,
    fec_envio_lis               DATETIME      NULL,
    fec_ultimo_intento          DATETIME      NULL,
    num_intentos                INT           NOT NULL
);

CREATE TABLE dbo.astm_outbound_queue (
    id_queue           BIGINT IDENTITY(1,1) PRIMARY KEY,
    analyzer_type      NVARCHAR(50)  NULL,
    analyzer_alias     NVARCHAR(50)  NULL,
    sample_id          NVARCHAR(50)  NULL,
    test_code          NVARCHAR(100) NULL,
    testid_lis         INT           NULL,
    raw_frame          NVARCHAR(MAX) NULL,
    sended_to_analyzer BIT           NOT NULL,
    estatus_queue      NVARCHAR(20)  NOT NULL,   -- PENDING, PROCESSED, ERROR
    error_message      NVARCHAR(MAX) NULL,
    fec_creacion       DATETIME      NOT NULL,
    fec_procesado      DATETIME      NULL,
    fec_ultimo_intento DATETIME      NULL,
    retry_count        INT           NOT NULL
);
